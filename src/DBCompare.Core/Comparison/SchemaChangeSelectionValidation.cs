/*
 * Simulates the selected schema changes on a copy of the target schema and reports selections that
 * would leave foreign keys or table names inconsistent. Validate materializes the selection and
 * builds a SchemaChangeSelectionProjection, which applies the operations in a fixed priority order
 * to mutable ProjectedTableState objects. It then checks each new table name against the
 * unmodified target schema, each added foreign key for a missing child table, and every projected
 * local foreign key for its parent table, columns and indexes. Every issue is attached to one
 * selected operation. All checks share one key set, so an identical finding is stored only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Repräsentiert das Ergebnis der Validierung einer ausgewählten Schritt-für-Schritt-Vergleichsliste.
/// </summary>
public sealed class SchemaChangeSelectionValidationResult
{
    /// <summary>
    /// Initialisiert das Prüfergebnis aus den gefundenen Hinweisen.
    /// </summary>
    /// <param name="issues">Die gefundenen Auswahlhinweise.</param>
    public SchemaChangeSelectionValidationResult(IEnumerable<SchemaChangeSelectionIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);

        // Copies the issues into an array, so later changes to the caller's sequence do not affect
        // Issues or IsValid.
        Issues = issues.ToArray();
    }

    /// <summary>
    /// Ruft die gefundenen Auswahlhinweise ab.
    /// </summary>
    public IReadOnlyList<SchemaChangeSelectionIssue> Issues { get; }

    /// <summary>
    /// Ruft ab, ob die ausgewählte Liste keine blockierenden Abhängigkeitsprobleme enthält.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}

/// <summary>
/// Prüft eine ausgewählte Schritt-für-Schritt-Vergleichsliste auf Abhängigkeitsprobleme.
/// </summary>
public sealed class SchemaChangeSelectionValidator : ISchemaChangeSelectionValidator
{
    /// <inheritdoc />
    public SchemaChangeSelectionValidationResult Validate(
        DatabaseSchema targetSchema,
        IEnumerable<SchemaChangeOperation> selectedOperations)
    {
        ArgumentNullException.ThrowIfNull(targetSchema);
        ArgumentNullException.ThrowIfNull(selectedOperations);

        // The selection is enumerated several times: by the projection, by each check and by the
        // Find helpers. Materializing it once keeps all of them on the same items.
        var selected = selectedOperations.ToArray();
        // The projection applies operations by kind priority, not in selection order, so the
        // result does not depend on how the caller sorted the list.
        var projection = SchemaChangeSelectionProjection.Create(targetSchema, selected);
        var issues = new List<SchemaChangeSelectionIssue>();
        // This set is shared by every check below, so AddIssue drops a finding that another path
        // has already reported.
        var issueKeys = new HashSet<string>(StringComparer.Ordinal);

        // This check compares against the original target schema, not the projection.
        ValidateCaseOnlyTableNameConflicts(targetSchema, selected, issues, issueKeys);
        // ApplyAddForeignKey ignores foreign keys whose table is absent from the projection, so
        // the loop below never sees them. This separate pass reports them instead.
        ValidateForeignKeyAdditionsWithoutChildTable(projection, selected, issues, issueKeys);

        // Covers foreign keys already in the target as well as newly added ones. An existing key
        // yields an issue only if a selected operation can be blamed for the breakage.
        foreach (var table in projection.Tables)
        {
            foreach (var foreignKey in table.ForeignKeys)
                ValidateForeignKey(projection, table, foreignKey, selected, issues, issueKeys);
        }

        return new SchemaChangeSelectionValidationResult(issues);
    }

    private static void ValidateForeignKeyAdditionsWithoutChildTable(
        SchemaChangeSelectionProjection projection,
        IEnumerable<SchemaChangeOperation> selected,
        ICollection<SchemaChangeSelectionIssue> issues,
        ISet<string> issueKeys)
    {
        var addedForeignKeys = selected
            .Where(static operation => operation.Kind == SchemaChangeKind.AddForeignKey);

        foreach (var operation in addedForeignKeys)
        {
            // The lookup is ordinal. A table that differs only in letter case counts as missing.
            if (!projection.TryGetTable(operation.TableName, out _))
            {
                AddIssue(
                    issues,
                    issueKeys,
                    operation,
                    $"Der Fremdschlüssel „{operation.ForeignKeyName}“ kann nicht hinzugefügt werden, weil " +
                    $"die Tabelle „{operation.TableName}“ nach den ausgewählten Änderungen nicht vorhanden ist. " +
                    "Wähle die Erstellung der Tabelle aus oder entferne die Fremdschlüsseloperation aus der Auswahl.");
            }
        }
    }

    private static void ValidateForeignKey(
        SchemaChangeSelectionProjection projection,
        ProjectedTableState childTable,
        ProjectedForeignKeyState projectedForeignKey,
        IReadOnlyList<SchemaChangeOperation> selected,
        ICollection<SchemaChangeSelectionIssue> issues,
        ISet<string> issueKeys)
    {
        // Only tables of the target schema are projected, so keys into other schemas cannot be
        // checked and are skipped.
        if (!projectedForeignKey.ReferencesLocalSchema)
            return;

        var foreignKey = projectedForeignKey.ForeignKey;
        if (!projection.TryGetTable(foreignKey.ReferencedTableName, out var parentTable) || parentTable == null)
        {
            // A new key is blamed on its own operation, and an existing key on the drop of its
            // parent table. If neither applies, for example when an existing key already pointed
            // at an absent table, nothing is reported.
            var operation = projectedForeignKey.AddedByOperation
                ?? FindDropTableOperation(selected, foreignKey.ReferencedTableName);
            if (operation != null)
            {
                AddIssue(
                    issues,
                    issueKeys,
                    operation,
                    $"Der Fremdschlüssel „{foreignKey.Name}“ der Tabelle „{childTable.Name}“ verweist auf " +
                    $"die Tabelle „{foreignKey.ReferencedTableName}“. " +
                    "Diese Tabelle ist nach den ausgewählten Änderungen nicht vorhanden.");
            }
            // Without a parent table, the column and index checks below have nothing to compare
            // against.
            return;
        }

        // Child and parent columns stay paired by position, so index i of both arrays belongs to
        // the same column mapping.
        var childColumns = foreignKey.Columns
            .Select(static column => column.ColumnName)
            .ToArray();
        var parentColumns = foreignKey.Columns
            .Select(static column => column.ReferencedColumnName)
            .ToArray();
        var missingChildColumns = childColumns
            .Where(columnName => !childTable.HasColumn(columnName))
            .ToArray();
        if (missingChildColumns.Length > 0)
        {
            var operation = projectedForeignKey.AddedByOperation
                ?? FindDropColumnOperation(selected, childTable.Name, missingChildColumns);
            if (operation != null)
            {
                AddIssue(
                    issues,
                    issueKeys,
                    operation,
                    $"Der Fremdschlüssel „{foreignKey.Name}“ benötigt in " +
                    $"der Tabelle „{childTable.Name}“ " +
                    $"die fehlenden Spalten: {string.Join(", ", missingChildColumns)}.");
            }
        }

        var missingParentColumns = parentColumns
            .Where(columnName => !parentTable.HasColumn(columnName))
            .ToArray();
        if (missingParentColumns.Length > 0)
        {
            var operation = projectedForeignKey.AddedByOperation
                ?? FindDropColumnOperation(selected, parentTable.Name, missingParentColumns);
            if (operation != null)
            {
                AddIssue(
                    issues,
                    issueKeys,
                    operation,
                    $"Der Fremdschlüssel „{foreignKey.Name}“ verweist auf " +
                    $"fehlende Spalten der Tabelle " +
                    $"„{parentTable.Name}“: {string.Join(", ", missingParentColumns)}.");
            }
        }

        // Skipped when child columns are missing, so one cause is not reported twice. An FK on (a,
        // b) is satisfied by an index (a, b, c) but not by (b, a) or (a).
        if (missingChildColumns.Length == 0 && !childTable.HasSupportingIndex(childColumns))
        {
            // For an existing key, the first index or primary key change on the table takes the
            // blame. It need not be the change that removed the matching index.
            var operation = projectedForeignKey.AddedByOperation
                ?? FindIndexChangeOperation(selected, childTable.Name);
            if (operation != null)
            {
                AddIssue(
                    issues,
                    issueKeys,
                    operation,
                    $"Für den Fremdschlüssel „{foreignKey.Name}“ fehlt in der " +
                    $"Tabelle „{childTable.Name}“ ein " +
                    $"Index, dessen erste Spalten den Fremdschlüsselspalten in derselben Reihenfolge entsprechen: " +
                    $"{string.Join(", ", childColumns)}.");
            }
        }

        // The parent needs a primary key or unique index over exactly these columns in this order.
        // A unique (id) serves an FK to (id), but a unique (id, code) does not.
        if (missingParentColumns.Length == 0 && !parentTable.HasStandardReferencedKey(parentColumns))
        {
            var operation = projectedForeignKey.AddedByOperation
                ?? FindIndexChangeOperation(selected, parentTable.Name);
            if (operation != null)
            {
                AddIssue(
                    issues,
                    issueKeys,
                    operation,
                    $"Für den Fremdschlüssel „{foreignKey.Name}“ fehlt in der " +
                    $"referenzierten Tabelle „{parentTable.Name}“ ein " +
                    $"Primärschlüssel oder eindeutiger Index über genau diese Spalten: " +
                    $"{string.Join(", ", parentColumns)}.");
            }
        }
    }

    private static SchemaChangeOperation? FindDropTableOperation(
        IEnumerable<SchemaChangeOperation> operations,
        string tableName)
    {
        // Table names are compared ordinally, the same way the projection keys its tables.
        return operations.FirstOrDefault(operation =>
            operation.Kind == SchemaChangeKind.DropTable
            && string.Equals(operation.TableName, tableName, StringComparison.Ordinal));
    }

    private static SchemaChangeOperation? FindDropColumnOperation(
        IEnumerable<SchemaChangeOperation> operations,
        string tableName,
        IReadOnlyCollection<string> columnNames)
    {
        // The table is matched ordinally and the column name case-insensitively, in line with the
        // case-insensitive column lookup in ProjectedTableState. TargetColumn's name is preferred
        // over ColumnName. An AlterColumn that renames the column removes its old name as well.
        return operations.FirstOrDefault(operation =>
            operation.Kind is SchemaChangeKind.DropColumn or SchemaChangeKind.AlterColumn
            && string.Equals(operation.TableName, tableName, StringComparison.Ordinal)
            && columnNames.Contains(operation.TargetColumn?.Name ?? operation.ColumnName ?? string.Empty, StringComparer.OrdinalIgnoreCase));
    }

    private static SchemaChangeOperation? FindIndexChangeOperation(
        IEnumerable<SchemaChangeOperation> operations,
        string tableName)
    {
        // Only kinds that can remove or replace an index count. CreateIndex and AddPrimaryKey can
        // only add one.
        return operations.FirstOrDefault(operation =>
            string.Equals(operation.TableName, tableName, StringComparison.Ordinal)
            && operation.Kind is SchemaChangeKind.DropIndex
                or SchemaChangeKind.DropPrimaryKey
                or SchemaChangeKind.RecreateIndex
                or SchemaChangeKind.AlterPrimaryKey);
    }

    private static void AddIssue(
        ICollection<SchemaChangeSelectionIssue> issues,
        ISet<string> issueKeys,
        SchemaChangeOperation operation,
        string message)
    {
        // The unit-separator character keeps pairs apart that would otherwise concatenate alike,
        // such as "ab"+"c" and "a"+"bc". The key holds ObjectName rather than the operation
        // itself, so the same message about the same object is kept once, under the operation that
        // reported it first.
        var issueKey = operation.ObjectName + "\u001F" + message;
        // HashSet.Add returns false for a key it already holds, which is how duplicates are
        // skipped.
        if (!issueKeys.Add(issueKey))
            return;

        issues.Add(new SchemaChangeSelectionIssue(operation, message));
    }

    private static void ValidateCaseOnlyTableNameConflicts(
        DatabaseSchema targetSchema,
        IEnumerable<SchemaChangeOperation> selectedOperations,
        ICollection<SchemaChangeSelectionIssue> issues,
        ISet<string> issueKeys)
    {
        foreach (var operation in selectedOperations.Where(static operation =>
                     operation.Kind == SchemaChangeKind.CreateTable))
        {
            // A name identical in case is not a conflict here; only names that are equal while
            // ignoring case but differ ordinally are. Creating "Orders" while "orders" exists is
            // reported. Only the first such table is named.
            var conflictingTable = targetSchema.Tables.FirstOrDefault(targetTable =>
                !string.Equals(targetTable.Name, operation.TableName, StringComparison.Ordinal)
                && string.Equals(targetTable.Name, operation.TableName, StringComparison.OrdinalIgnoreCase));
            if (conflictingTable == null)
                continue;

            AddIssue(
                issues,
                issueKeys,
                operation,
                $"Die zu erstellende Tabelle „{operation.TableName}“ unterscheidet " +
                $"sich von der vorhandenen Tabelle „{conflictingTable.Name}“ nur " +
                "durch Groß- und Kleinschreibung. Die Behandlung von Tabellennamen hängt bei MySQL " +
                "von Betriebssystem und Serverkonfiguration ab. DB-Compare erzeugt deshalb " +
                "für diesen Fall bewusst kein automatisches SQL.");
        }
    }
}

/// <summary>
/// Holds the simulated table states keyed ordinally by name. The dictionary is filled from the
/// target schema and then mutated by Apply, one operation at a time.
/// </summary>
internal sealed class SchemaChangeSelectionProjection
{
    private readonly Dictionary<string, ProjectedTableState> _tables;
    private readonly string _targetSchemaName;

    private SchemaChangeSelectionProjection(DatabaseSchema targetSchema)
    {
        // Kept for the local-schema test of foreign keys added later by ApplyAddForeignKey.
        _targetSchemaName = targetSchema.Name;
        // ToDictionary throws if two target tables have the same name ordinally. Names differing
        // only in case get separate entries.
        _tables = targetSchema.Tables.ToDictionary(
            static table => table.Name,
            table => ProjectedTableState.FromTargetTable(table, targetSchema.Name),
            StringComparer.Ordinal);
    }

    public IReadOnlyCollection<ProjectedTableState> Tables => _tables.Values;

    public bool TryGetTable(string tableName, out ProjectedTableState table)
    {
        // On a miss, table is null despite its non-nullable type, so callers must check the return
        // value first.
        return _tables.TryGetValue(tableName, out table!);
    }

    public static SchemaChangeSelectionProjection Create(
        DatabaseSchema targetSchema,
        IEnumerable<SchemaChangeOperation> selectedOperations)
    {
        ArgumentNullException.ThrowIfNull(targetSchema);
        ArgumentNullException.ThrowIfNull(selectedOperations);

        var projection = new SchemaChangeSelectionProjection(targetSchema);
        // OrderBy is a stable sort, so operations of equal priority keep their selection order. A
        // kind missing from GetProjectionPriority throws while this loop enumerates.
        foreach (var operation in selectedOperations.OrderBy(static operation => GetProjectionPriority(operation.Kind)))
            projection.Apply(operation);

        return projection;
    }

    private void Apply(SchemaChangeOperation operation)
    {
        switch (operation.Kind)
        {
            // Tables are created first, so later column, index and key operations find them. Drops
            // of columns and tables come last.
            case SchemaChangeKind.CreateTable:
                ApplyCreateTable(operation);
                break;
            case SchemaChangeKind.DropTable:
                // Removing a name that is not present does nothing. Foreign keys in other tables
                // that point here stay and are flagged by the validator.
                _tables.Remove(operation.TableName);
                break;
            case SchemaChangeKind.AddColumn:
                ApplyAddColumn(operation);
                break;
            case SchemaChangeKind.DropColumn:
                ApplyDropColumn(operation);
                break;
            case SchemaChangeKind.AlterColumn:
                ApplyAlterColumn(operation);
                break;
            case SchemaChangeKind.AddPrimaryKey:
            case SchemaChangeKind.CreateIndex:
                ApplyAddIndex(operation);
                break;
            case SchemaChangeKind.DropPrimaryKey:
                ApplyDropPrimaryKey(operation);
                break;
            case SchemaChangeKind.AlterPrimaryKey:
                ApplyAlterPrimaryKey(operation);
                break;
            case SchemaChangeKind.DropIndex:
                ApplyDropIndex(operation);
                break;
            case SchemaChangeKind.RecreateIndex:
                ApplyRecreateIndex(operation);
                break;
            case SchemaChangeKind.AddForeignKey:
                ApplyAddForeignKey(operation);
                break;
            case SchemaChangeKind.DropForeignKey:
                ApplyDropForeignKey(operation);
                break;
            case SchemaChangeKind.AlterTableOptions:
                // Tabellenoptionen beeinflussen keine Strukturabhängigkeiten dieser Prüfung.
                break;
            default:
                // Raised for any kind without a case above, so adding a kind requires handling it
                // both here and in GetProjectionPriority.
                throw new ArgumentOutOfRangeException(
                    nameof(operation.Kind),
                    operation.Kind,
                    "Die Änderungsart wird in der Auswahlprojektion nicht unterstützt.");
        }
    }

    private void ApplyCreateTable(SchemaChangeOperation operation)
    {
        // A created table copies only its columns and indexes. Its foreign keys enter the
        // projection only through AddForeignKey operations.
        if (operation.SourceTable == null)
            return;

        _tables[operation.TableName] = ProjectedTableState.FromCreatedTable(operation.SourceTable);
    }

    private void ApplyAddColumn(SchemaChangeOperation operation)
    {
        // Operations on tables absent from the projection are ignored throughout Apply. The
        // validator reports those tables through foreign key checks only.
        if (operation.SourceColumn == null || !_tables.TryGetValue(operation.TableName, out var table))
            return;

        table.UpsertColumn(operation.SourceColumn);
    }

    private void ApplyDropColumn(SchemaChangeOperation operation)
    {
        if (!_tables.TryGetValue(operation.TableName, out var table))
            return;

        // The name of the existing column is preferred. With neither name set, nothing is removed.
        var columnName = operation.TargetColumn?.Name ?? operation.ColumnName;
        if (columnName != null)
            table.RemoveColumn(columnName);
    }

    private void ApplyAlterColumn(SchemaChangeOperation operation)
    {
        if (!_tables.TryGetValue(operation.TableName, out var table))
            return;

        // The old column is removed before the new one is inserted, so a renamed column no longer
        // answers to its old name.
        if (operation.TargetColumn != null)
            table.RemoveColumn(operation.TargetColumn.Name);
        if (operation.SourceColumn != null)
            table.UpsertColumn(operation.SourceColumn);
    }

    private void ApplyAddIndex(SchemaChangeOperation operation)
    {
        if (operation.SourceIndex == null || !_tables.TryGetValue(operation.TableName, out var table))
            return;

        table.UpsertIndex(operation.SourceIndex);
    }

    private void ApplyDropPrimaryKey(SchemaChangeOperation operation)
    {
        if (_tables.TryGetValue(operation.TableName, out var table))
            table.RemovePrimaryKey();
    }

    private void ApplyAlterPrimaryKey(SchemaChangeOperation operation)
    {
        if (!_tables.TryGetValue(operation.TableName, out var table))
            return;

        // Any primary index is removed even when no replacement is given, so the table is left
        // without a primary key.
        table.RemovePrimaryKey();
        if (operation.SourceIndex != null)
            table.UpsertIndex(operation.SourceIndex);
    }

    private void ApplyDropIndex(SchemaChangeOperation operation)
    {
        if (!_tables.TryGetValue(operation.TableName, out var table))
            return;

        var indexName = operation.TargetIndex?.Name ?? operation.IndexName;
        if (indexName != null)
            table.RemoveIndex(indexName);
    }

    private void ApplyRecreateIndex(SchemaChangeOperation operation)
    {
        if (!_tables.TryGetValue(operation.TableName, out var table))
            return;

        // The old index goes first, so a recreate under a new name does not leave both indexes.
        if (operation.TargetIndex != null)
            table.RemoveIndex(operation.TargetIndex.Name);
        if (operation.SourceIndex != null)
            table.UpsertIndex(operation.SourceIndex);
    }

    private void ApplyAddForeignKey(SchemaChangeOperation operation)
    {
        if (operation.SourceForeignKey == null || operation.SourceTable == null
            || !_tables.TryGetValue(operation.TableName, out var table))
        {
            return;
        }

        // A key counts as local when its referenced schema matches either the source table's
        // schema or the target schema, ignoring case. This lets a key copied from the source
        // schema still resolve to target tables.
        var references = string.Equals(
                             operation.SourceForeignKey.ReferencedSchemaName,
                             operation.SourceTable.SchemaName,
                             StringComparison.OrdinalIgnoreCase)
            || string.Equals(operation.SourceForeignKey.ReferencedSchemaName, _targetSchemaName, StringComparison.OrdinalIgnoreCase);
        // Recording the operation makes the validator blame this operation for any problem with
        // the key. A key of the same name, ignoring case, is replaced.
        table.UpsertForeignKey(new ProjectedForeignKeyState(operation.SourceForeignKey, references, operation));
    }

    private void ApplyDropForeignKey(SchemaChangeOperation operation)
    {
        if (!_tables.TryGetValue(operation.TableName, out var table))
            return;

        // Prefers the existing key's name over ForeignKeyName; with neither set, nothing is
        // removed.
        var foreignKeyName = operation.TargetForeignKey?.Name ?? operation.ForeignKeyName;
        if (foreignKeyName != null)
            table.RemoveForeignKey(foreignKeyName);
    }

    /// <summary>
    /// Lower numbers are applied first. Foreign key drops (15) precede adds (48), so a dropped and
    /// re-added key of the same name ends as the new one. Index drops (35, 36) precede creates
    /// (40–43), so a same-named replacement survives.
    /// </summary>
    private static int GetProjectionPriority(SchemaChangeKind kind)
    {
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
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Die Änderungsart wird nicht unterstützt."),
        };
    }
}

/// <summary>
/// Unlike table names, columns, indexes and foreign keys are keyed case-insensitively, so "ID" and
/// "id" are the same column.
/// </summary>
internal sealed class ProjectedTableState
{
    private readonly Dictionary<string, DatabaseColumn> _columns = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DatabaseIndex> _indexes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ProjectedForeignKeyState> _foreignKeys = new(StringComparer.OrdinalIgnoreCase);

    private ProjectedTableState(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public IReadOnlyCollection<ProjectedForeignKeyState> ForeignKeys => _foreignKeys.Values;

    public static ProjectedTableState FromTargetTable(DatabaseTable table, string targetSchemaName)
    {
        var result = CreateBaseState(table);
        foreach (var foreignKey in table.ForeignKeys)
        {
            // The same local-schema rule as ApplyAddForeignKey, but it compares against the
            // table's own schema because an existing key has no source table.
            var referencesLocalSchema =
                string.Equals(foreignKey.ReferencedSchemaName, targetSchemaName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(foreignKey.ReferencedSchemaName, table.SchemaName, StringComparison.OrdinalIgnoreCase);
            // Existing keys carry no adding operation. The validator must then search the
            // selection for an operation to blame.
            result.UpsertForeignKey(new ProjectedForeignKeyState(foreignKey, referencesLocalSchema, null));
        }

        return result;
    }

    public static ProjectedTableState FromCreatedTable(DatabaseTable sourceTable)
    {
        // Foreign keys of the source table are not copied here; they arrive through
        // ApplyAddForeignKey.
        return CreateBaseState(sourceTable);
    }

    public bool HasColumn(string columnName) => _columns.ContainsKey(columnName);

    public void UpsertColumn(DatabaseColumn column) => _columns[column.Name] = column;

    public void RemoveColumn(string columnName) => _columns.Remove(columnName);

    public void UpsertIndex(DatabaseIndex index)
    {
        // Keeps at most one primary index per table. Adding a new primary index removes the old
        // one, whatever its name.
        if (index.IsPrimary)
            RemovePrimaryKey();

        _indexes[index.Name] = index;
    }

    public void RemoveIndex(string indexName) => _indexes.Remove(indexName);

    public void RemovePrimaryKey()
    {
        // The keys are copied first because removing entries while enumerating the dictionary
        // would throw.
        foreach (var key in _indexes.Where(static pair => pair.Value.IsPrimary).Select(static pair => pair.Key).ToArray())
            _indexes.Remove(key);
    }

    public void UpsertForeignKey(ProjectedForeignKeyState foreignKey)
    {
        _foreignKeys[foreignKey.ForeignKey.Name] = foreignKey;
    }

    public void RemoveForeignKey(string foreignKeyName) => _foreignKeys.Remove(foreignKeyName);

    public bool HasSupportingIndex(IReadOnlyList<string> columnNames)
    {
        return HasMatchingIndex(columnNames, requireUnique: false, requireExactColumnCount: false);
    }

    public bool HasStandardReferencedKey(IReadOnlyList<string> columnNames)
    {
        return HasMatchingIndex(columnNames, requireUnique: true, requireExactColumnCount: true);
    }

    /// <summary>
    /// Compares the index's leading columns with columnNames position by position, ignoring case.
    /// The flags choose between a prefix match for child indexes and an exact unique match for
    /// parent keys.
    /// </summary>
    private bool HasMatchingIndex(
        IReadOnlyList<string> columnNames,
        bool requireUnique,
        bool requireExactColumnCount)
    {
        foreach (var index in _indexes.Values)
        {
            // For parent keys, a primary index qualifies even if it is not flagged unique.
            if (requireUnique && !index.IsUnique && !index.IsPrimary)
                continue;
            if (requireExactColumnCount && index.Columns.Count != columnNames.Count)
                continue;
            // In prefix mode, longer indexes are allowed, but shorter ones cannot cover every key
            // column.
            if (!requireExactColumnCount && index.Columns.Count < columnNames.Count)
                continue;

            var matches = true;
            for (var i = 0; i < columnNames.Count; i++)
            {
                var column = index.Columns[i];
                // Expression parts and prefix-length parts never match, because they do not index
                // the full column value.
                if (column.ColumnName == null || column.Expression != null || column.PrefixLength.HasValue
                    || !string.Equals(column.ColumnName, columnNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    matches = false;
                    break;
                }
            }

            if (matches) return true;
        }

        return false;
    }

    private static ProjectedTableState CreateBaseState(DatabaseTable table)
    {
        // Columns and indexes are inserted through the Upsert methods, so duplicate names keep the
        // last entry and only the last primary index remains.
        var result = new ProjectedTableState(table.Name);
        foreach (var column in table.Columns)
            result.UpsertColumn(column);
        foreach (var index in table.Indexes)
            result.UpsertIndex(index);

        return result;
    }
}

/// <summary>
/// Links a foreign key to whether it can be checked against projected tables and to the selected
/// operation that added it. That operation is null for keys already in the target.
/// </summary>
internal sealed class ProjectedForeignKeyState
{
    public ProjectedForeignKeyState(
        DatabaseForeignKey foreignKey,
        bool referencesLocalSchema,
        SchemaChangeOperation? addedByOperation)
    {
        // Throws immediately on a missing key, because later code reads its name and columns
        // without checking for null.
        ForeignKey = foreignKey ?? throw new ArgumentNullException(nameof(foreignKey));
        ReferencesLocalSchema = referencesLocalSchema;
        AddedByOperation = addedByOperation;
    }

    public DatabaseForeignKey ForeignKey { get; }

    public bool ReferencesLocalSchema { get; }

    public SchemaChangeOperation? AddedByOperation { get; }
}
