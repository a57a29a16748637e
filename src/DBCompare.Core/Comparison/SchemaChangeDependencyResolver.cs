/*
 * Puts a list of schema change operations into an order in which they can run, so that each table
 * being dropped is removed before the tables it references. Resolve collects the DropTable
 * operations by name and turns each foreign key between two of those tables into an edge. It then
 * runs a trial topological sort. For tables the trial leaves blocked, DropForeignKey operations
 * are appended to the same list, edges whose key is dropped are then ignored, and a second sort
 * must succeed. OrderOperations finally sorts every operation by kind priority, drop position and
 * names, and SchemaChangeDependencyResolution carries that list with the count of added
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Das Ergebnis der Abhängigkeitsauflösung für eine Menge fachlicher Schemaänderungen.
/// </summary>
/// <param name="operations">Die fachlichen Operationen in ausführbarer Reihenfolge.</param>
/// <param name="addedDependencyOperationCount">Anzahl der zusätzlich erzeugten Operationen aufgrund
/// aktiver Fremdschlüsselkanten.</param>
/// <exception cref="ArgumentOutOfRangeException">Wird ausgelöst, wenn der Zähler negativ ist.</exception>
internal sealed class SchemaChangeDependencyResolution
{
    /// <summary>
    /// Erstellt das fachliche Ergebnis einer Abhängigkeitsauflösung.
    /// </summary>
    /// <param name="operations">Die in ausführbarer Reihenfolge verfügbaren Operationen.</param>
    /// <param name="addedDependencyOperationCount">Anzahl der aufgrund von Abhängigkeiten zusätzlich
    /// erzeugten Operationen.</param>
    /// <exception cref="ArgumentNullException">Wird ausgelöst, wenn eine Eingabe fehlt.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Wird ausgelöst, wenn die Anzahl negativ ist.</exception>
    public SchemaChangeDependencyResolution(
        IEnumerable<SchemaChangeOperation> operations,
        int addedDependencyOperationCount)
    {
        ArgumentNullException.ThrowIfNull(operations);

        // A negative count is rejected; zero is the normal value when no foreign key had to be
        // added.
        if (addedDependencyOperationCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(addedDependencyOperationCount));
        }

        // ToArray copies the operations, so later changes to the passed list do not show up in
        // Operations.
        Operations = operations.ToArray();
        AddedDependencyOperationCount = addedDependencyOperationCount;
    }

    /// <summary>
    /// Verfügt über die fachlichen Operationen.
    /// </summary>
    public IReadOnlyList<SchemaChangeOperation> Operations { get; }

    /// <summary>
    /// Verfügt über die Anzahl der aufgrund von Abhängigkeiten zusätzlich erzeugten Operationen.
    /// </summary>
    public int AddedDependencyOperationCount { get; }
}

/// <summary>
/// Behandelt die Reihenfolge und Aufhebung von Fremdschlüsselabhängigkeiten beim Löschen von
/// Tabellen als fachliches Ergebnis des Tabellenvergleichs.
/// </summary>
internal static class SchemaChangeDependencyResolver
{
    /// <summary>
    /// Ordnet Schemaänderungen nach ihren logischen Tabellenabhängigkeiten.
    /// </summary>
    /// <param name="operations">Die aus dem dreiteiligen Vergleich erzeugten Operationen.</param>
    /// <returns>Die fachlich ausführbaren Schemaänderungen.</returns>
    /// <exception cref="ArgumentNullException">Wird ausgelöst, wenn keine Operationen übergeben wurden.</exception>
    public static SchemaChangeDependencyResolution Resolve(IEnumerable<SchemaChangeOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);

        // The operations are materialized into one list because AddCycleBreakingOperations appends
        // to it, and every later step, including OrderOperations, must see those additions.
        var operationList = operations.ToList();
        // DropTable operations are keyed by table name with case-sensitive comparison. Two
        // DropTable operations with the same name make ToDictionary throw, and names differing
        // only in case become separate entries.
        var dropTableOperations = operationList
            .Where(operation => operation.Kind == SchemaChangeKind.DropTable)
            .ToDictionary(operation => operation.TableName, StringComparer.Ordinal);

        // With zero or one table to drop there can be no edge, because edges always link two
        // different drop tables and self-references are skipped. So the dictionary's order is used
        // as is, and nothing is added.
        if (dropTableOperations.Count <= 1)
        {
            return new SchemaChangeDependencyResolution(
                OrderOperations(operationList, dropTableOperations.Values.ToArray()),
                addedDependencyOperationCount: 0);
        }

        List<TableDependencyEdge> dependencyEdges = CreateDependencyEdges(dropTableOperations);
        // This may append DropForeignKey operations to operationList; the returned count is what
        // the resolution reports.
        int addedDependencyOperationCount = AddCycleBreakingOperations(
            operationList,
            dropTableOperations,
            dependencyEdges);
        // An edge whose key already has a DropForeignKey operation, from the comparison or just
        // added, no longer constrains the drop order. That key is removed at priority 15, before
        // any DropTable at 60.
        IReadOnlyList<TableDependencyEdge> activeTableEdges = dependencyEdges
            .Where(edge => !HasDropForeignKeyOperation(
                operationList,
                edge.ChildOperation.TableName,
                edge.ForeignKey.Name))
            .ToArray();
        // This throws if the remaining edges still leave tables blocked. Otherwise it fixes the
        // position of each DropTable, which OrderOperations uses as its second key.
        IReadOnlyList<SchemaChangeOperation> orderedDropTables =
            TopologicallyOrderDropTables(dropTableOperations.Values, activeTableEdges);

        return new SchemaChangeDependencyResolution(
            OrderOperations(operationList, orderedDropTables),
            addedDependencyOperationCount);
    }

    /// <summary>
    /// Ermittelt die logischen Abhängigkeiten zwischen den zu löschenden Tabellen.
    /// </summary>
    /// <remarks>
    /// Jede Kante bedeutet: Die Tabelle in <c>ChildOperation</c> muss vor der Tabelle in
    /// <c>ParentOperation</c> gelöscht werden.
    /// </remarks>
    /// <param name="dropTableOperations">Die fachlichen Löschoperationen nach Tabellenname.</param>
    /// <returns>Die erzeugten Tabellenabhängigkeiten.</returns>
    private static List<TableDependencyEdge> CreateDependencyEdges(
        IReadOnlyDictionary<string, SchemaChangeOperation> dropTableOperations)
    {
        var dependencyEdges = new List<TableDependencyEdge>();

        foreach (var dropTableOperation in dropTableOperations.Values)
        {
            // The table being dropped is read from TargetTable, and its foreign keys are the ones
            // that can block other drops. A DropTable without it stops the whole resolution with
            // an exception.
            DatabaseTable childTable = dropTableOperation.TargetTable
                ?? throw new InvalidOperationException("Für eine zu löschende Tabelle fehlt die Zieldefinition.");

            foreach (var targetForeignKey in childTable.ForeignKeys)
            {
                // Keys into another schema are skipped, compared regardless of case, because the
                // drop dictionary is keyed by table name alone. Keys that reference their own
                // table are skipped too: such an edge would count the table as its own blocker,
                // and it could never become ready.
                if (!string.Equals(
                        targetForeignKey.ReferencedSchemaName,
                        childTable.SchemaName,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        childTable.Name,
                        targetForeignKey.ReferencedTableName,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                // Only keys that reference another table being dropped create an edge. For
                // example, if Orders has a key to Customers and both are dropped, the edge runs
                // from Orders to Customers, and Orders is dropped first.
                if (dropTableOperations.TryGetValue(
                        targetForeignKey.ReferencedTableName,
                        out SchemaChangeOperation? parentOperation))
                {
                    dependencyEdges.Add(new TableDependencyEdge(
                        dropTableOperation,
                        parentOperation,
                        targetForeignKey));
                }
            }
        }

        return dependencyEdges;
    }

    /// <summary>
    /// Ergänzt bei zyklischen Löschabhängigkeiten minimale Fremdschlüsseloperationen.
    /// </summary>
    /// <param name="operations">Die gesamte fachliche Änderungsliste.</param>
    /// <param name="dropTableOperations">Die fachlichen Löschoperationen.</param>
    /// <param name="dependencyEdges">Die vollständigen Tabellenabhängigkeiten.</param>
    /// <returns>Die Anzahl der zusätzlich erzeugten Operationen.</returns>
    private static int AddCycleBreakingOperations(
        ICollection<SchemaChangeOperation> operations,
        IReadOnlyDictionary<string, SchemaChangeOperation> dropTableOperations,
        IReadOnlyList<TableDependencyEdge> dependencyEdges)
    {
        // This is a trial sort over all edges. If every table comes out, there is no loop and
        // nothing is added.
        TopologicalSortResult sortResult = TryTopologicalSort(dropTableOperations.Values, dependencyEdges);

        if (sortResult.IsComplete)
        {
            return 0;
        }

        // The tables left over are those on a loop and those that can only be reached through one,
        // because their incoming count never reached zero.
        HashSet<string> blockedTableNames = sortResult.RemainingOperations
            .Select(operation => operation.TableName)
            .ToHashSet(StringComparer.Ordinal);
        int addedOperations = 0;

        // Every edge whose two ends are both blocked gets its key dropped. For example, with A and
        // B referencing each other and B referencing C, all three tables are blocked and all three
        // keys are dropped. An edge from an unblocked table into a loop is left alone, since that
        // table was already output.
        foreach (TableDependencyEdge dependencyEdge in dependencyEdges)
        {
            if (!blockedTableNames.Contains(dependencyEdge.ChildOperation.TableName) ||
                !blockedTableNames.Contains(dependencyEdge.ParentOperation.TableName))
            {
                continue;
            }

            // Keys that already have a drop are skipped, so neither the comparison's own
            // DropForeignKey nor one added for an earlier edge is repeated.
            if (HasDropForeignKeyOperation(
                    operations,
                    dependencyEdge.ChildOperation.TableName,
                    dependencyEdge.ForeignKey.Name))
            {
                continue;
            }

            DatabaseTable childTable = dependencyEdge.ChildOperation.TargetTable
                ?? throw new InvalidOperationException("Die Definition der abhängigen Tabelle fehlt.");

            // The operation is appended to the shared list, so the check above sees it for later
            // edges and Resolve removes its edge from the active set. It is marked ReviewRequired
            // and as a dependency operation, and it names the parent table.
            operations.Add(new SchemaChangeOperation(
                SchemaChangeKind.DropForeignKey,
                SchemaChangeRisk.ReviewRequired,
                childTable.Name,
                columnName: null,
                targetTable: childTable,
                description:
                    $"Fremdschlüssel " +
                    $"„{dependencyEdge.ForeignKey.Name}“ " +
                    $"vor dem Löschen der Tabellen " +
                    $"„{childTable.Name}“ und " +
                    $"„{dependencyEdge.ParentOperation.TableName}“ " +
                    "entfernen.",
                foreignKeyName: dependencyEdge.ForeignKey.Name,
                targetForeignKey: dependencyEdge.ForeignKey,
                isDependencyOperation: true,
                dependencyTargetTableName: dependencyEdge.ParentOperation.TableName));
            addedOperations++;
        }

        return addedOperations;
    }

    /// <summary>
    /// Prüft, ob für den Fremdschlüssel bereits eine Löschoperation vorhanden ist.
    /// </summary>
    /// <param name="operations">Die Änderungsliste.</param>
    /// <param name="tableName">Der fachliche Tabellenname der abhängigen Tabelle.</param>
    /// <param name="foreignKeyName">Der fachliche Name des Fremdschlüssels.</param>
    /// <returns><c>true</c>, wenn bereits eine passende Löschoperation vorhanden ist.</returns>
    private static bool HasDropForeignKeyOperation(
        IEnumerable<SchemaChangeOperation> operations,
        string tableName,
        string foreignKeyName)
    {
        // Table names match case-sensitively, as the dictionaries in this class do, while foreign
        // key names match regardless of case.
        return operations.Any(operation =>
            operation.Kind == SchemaChangeKind.DropForeignKey &&
            string.Equals(operation.TableName, tableName, StringComparison.Ordinal) &&
            string.Equals(operation.ForeignKeyName, foreignKeyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sortiert Tabellenlöschungen topologisch nach ihren Fremdschlüsselabhängigkeiten.
    /// </summary>
    /// <param name="dropTableOperations">Die Löschoperationen.</param>
    /// <param name="dependencyEdges">Die Kanten aktiver Fremdschlüsselverweise zwischen zu
    /// löschenden Tabellen.</param>
    /// <returns>Die Löschoperationen in fachlich ausführbarer Reihenfolge.</returns>
    private static IReadOnlyList<SchemaChangeOperation> TopologicallyOrderDropTables(
        IEnumerable<SchemaChangeOperation> dropTableOperations,
        IReadOnlyList<TableDependencyEdge> dependencyEdges)
    {
        TopologicalSortResult sortResult = TryTopologicalSort(dropTableOperations, dependencyEdges);

        if (!sortResult.IsComplete)
        {
            // If even the active edges leave tables blocked, their names are joined with commas
            // into the exception message, for example "A, B".
            string blockedTables = string.Join(
                ", ",
                sortResult.RemainingOperations.Select(operation => operation.TableName));
            throw new InvalidOperationException(
                "Die Tabellenabhängigkeiten konnten nicht vollständig aufgelöst werden: " + blockedTables);
        }

        return sortResult.OrderedOperations;
    }

    /// <summary>
    /// Führt eine deterministische topologische Sortierung aus.
    /// </summary>
    /// <remarks>
    /// Kanten zeigen von einer abhängigen Tabelle zur referenzierten Tabelle. Die referenzierte
    /// Tabelle wird damit nach der abhängigen Tabelle ausgegeben.
    /// </remarks>
    /// <param name="dropTableOperations">Die Löschoperationen.</param>
    /// <param name="dependencyEdges">Die fachlichen Tabellenabhängigkeiten.</param>
    /// <returns>Die geordneten und die noch blockierten Operationen.</returns>
    private static TopologicalSortResult TryTopologicalSort(
        IEnumerable<SchemaChangeOperation> dropTableOperations,
        IReadOnlyList<TableDependencyEdge> dependencyEdges)
    {
        // Sorting by name ignoring case, then ordinally, makes the result independent of input
        // order. For example, Orders sorts before orders because O precedes o in ordinal order.
        SchemaChangeOperation[] tableOperations = dropTableOperations
            .OrderBy(operation => operation.TableName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(operation => operation.TableName, StringComparer.Ordinal)
            .ToArray();

        // This counts, per table, how many edges point at it, that is, how many other dropped
        // tables reference it and must go first.
        var incomingEdgeCount = tableOperations.ToDictionary(
            operation => operation.TableName,
            _ => 0,
            StringComparer.Ordinal);
        // This lists, per child table, the parents it references. Both ends of every edge are drop
        // tables from this same set, so both lookups below find their key.
        var outgoingParentsByChild = tableOperations.ToDictionary(
            operation => operation.TableName,
            _ => new List<SchemaChangeOperation>(),
            StringComparer.Ordinal);

        foreach (TableDependencyEdge dependencyEdge in dependencyEdges)
        {
            // Two keys from the same child to the same parent give two list entries and a count of
            // two. Both are decremented when the child is output, so the duplicates stay balanced.
            outgoingParentsByChild[dependencyEdge.ChildOperation.TableName].Add(dependencyEdge.ParentOperation);
            incomingEdgeCount[dependencyEdge.ParentOperation.TableName]++;
        }

        // The first ready tables are those that no other dropped table references.
        var ready = tableOperations
            .Where(operation => incomingEdgeCount[operation.TableName] == 0)
            .ToList();
        SortOperationsByTableName(ready);
        var ordered = new List<SchemaChangeOperation>();

        // This is Kahn's method: the first ready table in name order is output, each parent it
        // references loses one incoming edge, and a parent becomes ready at zero. For example,
        // with A referencing B, B starts at 1; A is output, B falls to 0 and follows.
        while (ready.Count > 0)
        {
            SchemaChangeOperation operation = ready[0];
            ready.RemoveAt(0);
            ordered.Add(operation);

            foreach (SchemaChangeOperation parentOperation in outgoingParentsByChild[operation.TableName])
            {
                incomingEdgeCount[parentOperation.TableName]--;

                if (incomingEdgeCount[parentOperation.TableName] == 0)
                {
                    ready.Add(parentOperation);
                    // Sorting again after each addition keeps the ready list in name order. So
                    // among tables that become free at the same time, the smallest name always
                    // goes next.
                    SortOperationsByTableName(ready);
                }
            }
        }

        // Tables never output sit on a loop or behind one, and they keep the name order of
        // tableOperations.
        SchemaChangeOperation[] remaining = tableOperations.Where(operation => !ordered.Contains(operation)).ToArray();
        return new TopologicalSortResult(ordered, remaining);
    }

    /// <summary>
    /// Sortiert die zu erstellenden Schemaänderungen.
    /// </summary>
    /// <param name="operations">Die Änderungen.</param>
    /// <param name="orderedDropTables">Die bereits geordneten Löschungen.</param>
    /// <returns>Die ausführbare Reihenfolge.</returns>
    private static IReadOnlyList<SchemaChangeOperation> OrderOperations(
        IEnumerable<SchemaChangeOperation> operations,
        IReadOnlyList<SchemaChangeOperation> orderedDropTables)
    {
        // This maps each ordered DropTable to its index, used as the second sort key below.
        var dropTableOrder = orderedDropTables
            .Select((operation, index) => (operation, index))
            .ToDictionary(item => item.operation, item => item.index);

        // OrderBy and ThenBy form a stable sort. The keys are kind priority, then drop position,
        // then table name (ignoring case, then ordinal), then source or target column position,
        // then column, index or key name. Drop position only separates DropTable operations, since
        // every other kind gets int.MaxValue. Ties on all keys keep the input list's order.
        return operations
            .OrderBy(operation => GetExecutionPriority(operation.Kind))
            .ThenBy(operation => operation.Kind == SchemaChangeKind.DropTable &&
                                 dropTableOrder.TryGetValue(operation, out int order)
                                     ? order
                                     : int.MaxValue)
            .ThenBy(operation => operation.TableName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(operation => operation.TableName, StringComparer.Ordinal)
            .ThenBy(operation => operation.SourceColumn?.OrdinalPosition ??
                                 operation.TargetColumn?.OrdinalPosition ??
                                 int.MaxValue)
            .ThenBy(operation => operation.ColumnName ??
                                 operation.IndexName ??
                                 operation.ForeignKeyName,
                    StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Sortiert Tabellenoperationen synchron mit der kulturinvarianten Ausgabesortierung.
    /// </summary>
    /// <param name="operations">Die zu sortierenden Operationen.</param>
    private static void SortOperationsByTableName(List<SchemaChangeOperation> operations)
    {
        // This uses the same two-step name comparison as the initial ordering in
        // TryTopologicalSort, so the ready list and the starting array agree.
        operations.Sort((left, right) =>
        {
            int displayOrder = StringComparer.OrdinalIgnoreCase.Compare(left.TableName, right.TableName);
            return displayOrder != 0
                ? displayOrder
                : StringComparer.Ordinal.Compare(left.TableName, right.TableName);
        });
    }

    /// <summary>
    /// Liefert die Ausführungsreihenfolge einer Schemaänderungsart.
    /// </summary>
    /// <param name="kind">Die Änderungsart.</param>
    /// <returns>Die Reihenfolge als Ganzzahl.</returns>
    private static int GetExecutionPriority(SchemaChangeKind kind)
    {
        // Lower numbers run first. For example, CreateTable at 10 precedes AddColumn at 20,
        // DropForeignKey at 15 precedes DropColumn at 50 and DropTable at 60, and AddForeignKey at
        // 48 follows index and key creation. A kind without an entry throws here, so every
        // SchemaChangeKind that reaches OrderOperations needs a number.
        return kind switch
        {
            SchemaChangeKind.CreateTable => 10,
            SchemaChangeKind.DropForeignKey => 15,
            SchemaChangeKind.AddColumn => 20,
            SchemaChangeKind.AlterColumn => 30,
            SchemaChangeKind.DropIndex => 35,
            SchemaChangeKind.DropPrimaryKey => 36,
            SchemaChangeKind.CreateIndex => 40,
            SchemaChangeKind.AddPrimaryKey => 41,
            SchemaChangeKind.RecreateIndex => 42,
            SchemaChangeKind.AlterPrimaryKey => 43,
            SchemaChangeKind.AlterTableOptions => 45,
            SchemaChangeKind.AddForeignKey => 48,
            SchemaChangeKind.DropColumn => 50,
            SchemaChangeKind.DropTable => 60,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Die Änderungsart wird nicht unterstützt.")
        };
    }

    /// <summary>
    /// Repräsentiert eine fachliche Tabellenabhängigkeit.
    /// </summary>
    /// <remarks>
    /// Die Kante verzeichnet lediglich die beim Löschen zu beachtende logische
    /// Abhängigkeit zwischen zwei Tabellenoperationen.
    /// </remarks>
    /// <param name="ChildOperation">Die Tabellenoperation, die zuerst gelöscht oder hinsichtlich
    /// ihrer Fremdschlüsselverweise bereinigt werden muss.</param>
    /// <param name="ParentOperation">Die Tabellenoperation, die erst nach der abhängigen Tabelle
    /// verarbeitet werden darf.</param>
    /// <param name="ForeignKey">Der Fremdschlüssel der abhängigen Tabelle.</param>
    private sealed record TableDependencyEdge(
        SchemaChangeOperation ChildOperation,
        SchemaChangeOperation ParentOperation,
        DatabaseForeignKey ForeignKey);

    /// <summary>
    /// Fasst das Ergebnis einer Topologischen Sortierung zusammen.
    /// </summary>
    private sealed class TopologicalSortResult
    {
        /// <summary>
        /// Initialisiert eine neue Instanz des Sortierergebnisses.
        /// </summary>
        /// <param name="orderedOperations">Die sortierten Operationen.</param>
        /// <param name="remainingOperations">Die blockierten Operationen.</param>
        public TopologicalSortResult(
            IReadOnlyList<SchemaChangeOperation> orderedOperations,
            IReadOnlyList<SchemaChangeOperation> remainingOperations)
        {
            // The lists are stored as given, and IsComplete depends only on RemainingOperations
            // being empty.
            OrderedOperations = orderedOperations;
            RemainingOperations = remainingOperations;
        }

        /// <summary>
        /// Verfügt über die Operationen in ihrer ausführbaren Reihenfolge.
        /// </summary>
        public IReadOnlyList<SchemaChangeOperation> OrderedOperations { get; }

        /// <summary>
        /// Verfügt über die wegen Abhängigkeiten blockierten Operationen.
        /// </summary>
        public IReadOnlyList<SchemaChangeOperation> RemainingOperations { get; }

        /// <summary>
        /// Ermittelt, ob die Topologische Sortierung vollständig gelungen ist.
        /// </summary>
        public bool IsComplete => RemainingOperations.Count == 0;
    }
}
