/*
 * Turns a schema comparison result into the change steps that would make the target match the
 * source, then wraps them in a SchemaChangePlan. CreatePlan walks the tables in the comparison's
 * order and, depending on each table's status, appends a create step, a drop step, or the column,
 * index, table-option and foreign-key steps, so the steps of one table stay together. Most kinds
 * get a fixed risk, while column additions and changes are rated by the injected
 * IColumnChangeRiskAssessor, whose reasons are passed on. A definition that a status implies but
 * that is missing raises InvalidOperationException.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Ermittelt anhand eines Vergleichsergebnisses konkrete Änderungsoperationen
/// zur Angleichung des Zielschemas.
/// </summary>
public sealed class SchemaChangePlanner : ISchemaChangePlanner
{
    /// <summary>
    /// Used only for column additions and changes; every other builder is static and sets the risk
    /// itself.
    /// </summary>
    private readonly IColumnChangeRiskAssessor _columnChangeRiskAssessor;

    /// <summary>
    /// Erstellt einen neuen <see cref="SchemaChangePlanner"/>.
    /// </summary>
    /// <param name="columnChangeRiskAssessor">
    /// Ermittelt das Risiko von Spaltenänderungen.
    /// </param>
    public SchemaChangePlanner(IColumnChangeRiskAssessor? columnChangeRiskAssessor = null)
    {
        // When no assessor is given, ConservativeColumnChangeRiskAssessor is used, so the field is
        // never null.
        _columnChangeRiskAssessor =
        columnChangeRiskAssessor ?? new ConservativeColumnChangeRiskAssessor();
    }

    /// <summary>
    /// Erstellt anhand eines Schemavergleichs einen Änderungsplan.
    /// </summary>
    /// <param name="comparisonResult">Das Ergebnis des Schemavergleichs.</param>
    /// <returns>Der ermittelte Änderungsplan.</returns>
    public SchemaChangePlan CreatePlan(SchemaComparisonResult comparisonResult)
    {
        ArgumentNullException.ThrowIfNull(comparisonResult);

        // Steps are collected in table order and passed as they are to the plan constructor, which
        // runs the dependency resolution; the planner itself does not reorder them.
        var operations = new List<SchemaChangeOperation>();

        foreach (var table in comparisonResult.Tables)
        {
            AddTableOperations(operations, table);
        }

        return new SchemaChangePlan(
            comparisonResult.SourceSchemaName,
            comparisonResult.TargetSchemaName,
            operations);
    }

    private void AddTableOperations(
        ICollection<SchemaChangeOperation> operations,
        TableComparisonResult table)
    {
        // An Identical table returns at once, so its column, index and foreign-key results are not
        // examined at all.
        switch (table.Status)
        {
            case ComparisonStatus.Identical:
                return;

            case ComparisonStatus.SourceOnly:
                // A new table gets its create step first and then separate foreign-key steps after
                // it. A foreign key of such a table whose status is target-only or different needs
                // a target table, so it throws InvalidOperationException.
                operations.Add(CreateTableOperation(table));
                AddForeignKeyOperations(operations, table);
                return;

            case ComparisonStatus.TargetOnly:
                // A target-only table gets only a DropTable step; its columns, indexes and foreign
                // keys get no separate steps.
                operations.Add(DropTableOperation(table));
                return;

            case ComparisonStatus.Different:
                // For a changed table the order is columns, indexes, table options, then foreign
                // keys. Example: one added column plus one changed foreign key yields AddColumn,
                // DropForeignKey, AddForeignKey.
                AddColumnOperations(operations, table);
                AddIndexOperations(operations, table);
                AddTableOptionOperation(operations, table);
                AddForeignKeyOperations(operations, table);
                return;

            default:
                throw new ArgumentOutOfRangeException(
                    nameof(table.Status),
                    table.Status,
                    "Der Tabellenstatus wird nicht unterstützt.");
        }
    }

    private static SchemaChangeOperation CreateTableOperation(TableComparisonResult table)
    {
        // A source-only table must carry its source definition; otherwise
        // InvalidOperationException is thrown instead of building an incomplete step.
        var sourceTable = table.SourceTable
            ?? throw new InvalidOperationException("Die Quelltabelle fehlt.");

        return new SchemaChangeOperation(
            SchemaChangeKind.CreateTable,
            SchemaChangeRisk.NonDestructive,
                    tableName: sourceTable.Name,
                    columnName: null,
                    description:
            "Tabelle „" + sourceTable.Name +
            "“ im Ziel erstellen.",
            sourceTable: sourceTable);
    }

    private static SchemaChangeOperation DropTableOperation(TableComparisonResult table)
    {
        var targetTable = table.TargetTable
            ?? throw new InvalidOperationException("Die Zieltabelle fehlt.");

        return new SchemaChangeOperation(
            SchemaChangeKind.DropTable,
            SchemaChangeRisk.Destructive,
                    tableName: targetTable.Name,
                    columnName: null,
                    description:
            "Tabelle „" + targetTable.Name +
            "“ aus dem Ziel löschen.",
            targetTable: targetTable);
    }

    private void AddColumnOperations(
        ICollection<SchemaChangeOperation> operations,
        TableComparisonResult table)
    {
        foreach (var column in table.Columns)
        {
            // Each column yields at most one step, so a table with three differing columns gives
            // up to three steps in the table's column order; identical columns map to null and are
            // skipped below.
            var operation = column.Status switch
            {
                ComparisonStatus.Identical => null,
                ComparisonStatus.SourceOnly => CreateAddColumnOperation(table, column),
                ComparisonStatus.TargetOnly => CreateDropColumnOperation(table, column),
                ComparisonStatus.Different => CreateAlterColumnOperation(table, column),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(column.Status),
                    column.Status,
                    "Der Spaltenstatus wird nicht unterstützt.")
            };

            if (operation is not null)
            {
                operations.Add(operation);
            }
        }
    }

    private SchemaChangeOperation CreateAddColumnOperation(
        TableComparisonResult table,
        ColumnComparisonResult column)
    {
        var sourceTable = table.SourceTable
            ?? throw new InvalidOperationException("Die Quelltabelle fehlt.");

        var sourceColumn = column.SourceColumn
            ?? throw new InvalidOperationException("Die Quellspalte fehlt.");

        // Risk and reasons come from the assessor's AssessAddition, so an added column is rated
        // per definition instead of at a fixed level.
        var assessment =
            _columnChangeRiskAssessor.AssessAddition(sourceColumn);

        return new SchemaChangeOperation(
            SchemaChangeKind.AddColumn,
            assessment.Risk,
            tableName: sourceTable.Name,
            columnName: sourceColumn.Name,
            description:
                $"Spalte „{sourceColumn.Name}“ " +
                $"zur Tabelle " +
                $"„{sourceTable.Name}“ hinzufügen.",
            sourceTable: sourceTable,
            targetTable: table.TargetTable,
            sourceColumn: sourceColumn,
            riskReasons: assessment.Reasons);
    }

    private static SchemaChangeOperation CreateDropColumnOperation(
        TableComparisonResult table,
        ColumnComparisonResult column)
    {
        var targetTable = table.TargetTable
            ?? throw new InvalidOperationException("Die Zieltabelle fehlt.");

        var targetColumn = column.TargetColumn
            ?? throw new InvalidOperationException("Die Zielspalte fehlt.");

        // Dropping a column is always rated Destructive, with no assessor call and no reasons.
        return new SchemaChangeOperation(
            SchemaChangeKind.DropColumn,
            SchemaChangeRisk.Destructive,
                    tableName: targetTable.Name,
                    columnName: targetColumn.Name,
                    description:
                        $"Spalte „{targetColumn.Name}“ " +
                        $"aus der Tabelle „{targetTable.Name}“ löschen.",
                    sourceTable: table.SourceTable,
                    targetTable: targetTable,
                    targetColumn: targetColumn);
    }

    private SchemaChangeOperation CreateAlterColumnOperation(
        TableComparisonResult table,
        ColumnComparisonResult column)
    {
        var sourceTable = table.SourceTable
            ?? throw new InvalidOperationException("Die Quelltabelle fehlt.");

        var targetTable = table.TargetTable
            ?? throw new InvalidOperationException("Die Zieltabelle fehlt.");

        var sourceColumn = column.SourceColumn
            ?? throw new InvalidOperationException("Die Quellspalte fehlt.");

        var targetColumn = column.TargetColumn
            ?? throw new InvalidOperationException("Die Zielspalte fehlt.");

        // The assessor receives the whole column comparison, so it can weigh the source definition
        // against the target one; the step is named with the source table and column names.
        var assessment =
            _columnChangeRiskAssessor.Assess(column);

        return new SchemaChangeOperation(
            SchemaChangeKind.AlterColumn,
            assessment.Risk,
            tableName: sourceTable.Name,
            columnName: sourceColumn.Name,
            description:
                $"Spalte „{sourceColumn.Name}“ " +
                $"in der Tabelle „{sourceTable.Name}“ ändern.",
            sourceTable: sourceTable,
            targetTable: targetTable,
            sourceColumn: sourceColumn,
            targetColumn: targetColumn,
            riskReasons: assessment.Reasons);
    }

    private static void AddIndexOperations(
    ICollection<SchemaChangeOperation> operations,
    TableComparisonResult table)
    {
        // Each index comparison yields at most one step, appended in the table's index order.
        foreach (var index in table.Indexes)
        {
            var operation = CreateIndexOperation(table, index);

            if (operation is not null)
            {
                operations.Add(operation);
            }
        }
    }

    private static SchemaChangeOperation? CreateIndexOperation(
        TableComparisonResult table,
        IndexComparisonResult index)
    {
        // Identical indexes yield nothing, and primary keys branch off before the status switch,
        // so they get the primary-key kinds, whose validation requires IsPrimary on the
        // definitions.
        if (index.Status == ComparisonStatus.Identical)
        {
            return null;
        }

        if (index.IsPrimary)
        {
            return CreatePrimaryKeyOperation(table, index);
        }

        // A new plain index is rated by DetermineCreateIndexRisk, while a removed or changed one
        // is ReviewRequired. A change becomes a single RecreateIndex step named after the source
        // index. The needed definition is read with the null-forgiving operator, so a missing one
        // throws NullReferenceException while the description is built, before the operation's own
        // checks run. Any other status returns null and is skipped without error, unlike the
        // primary-key path, which throws.
        return index.Status switch
        {
            ComparisonStatus.SourceOnly =>
            new SchemaChangeOperation(
                SchemaChangeKind.CreateIndex,
                DetermineCreateIndexRisk(
                    index.SourceIndex!),
                                tableName: table.Name,
                                columnName: null,
                                description:
                                    $"Index „{index.SourceIndex!.Name}“ " +
                                    $"auf Tabelle „{table.Name}“ erstellen.",
                                sourceTable: table.SourceTable,
                                targetTable: table.TargetTable,
                                indexName: index.SourceIndex!.Name,
                                sourceIndex: index.SourceIndex),

            ComparisonStatus.TargetOnly =>
            new SchemaChangeOperation(
                SchemaChangeKind.DropIndex,
                SchemaChangeRisk.ReviewRequired,
                                tableName: table.Name,
                                columnName: null,
                                description:
                                    $"Index „{index.TargetIndex!.Name}“ " +
                                    $"von Tabelle „{table.Name}“ entfernen.",
                                sourceTable: table.SourceTable,
                                targetTable: table.TargetTable,
                                indexName: index.TargetIndex!.Name,
                                targetIndex: index.TargetIndex),

            ComparisonStatus.Different =>
            new SchemaChangeOperation(
                SchemaChangeKind.RecreateIndex,
                SchemaChangeRisk.ReviewRequired,
                                tableName: table.Name,
                                columnName: null,
                                description:
                                    $"Index „{index.SourceIndex!.Name}“ " +
                                    $"auf Tabelle „{table.Name}“ neu erstellen.",
                                sourceTable: table.SourceTable,
                                targetTable: table.TargetTable,
                                indexName: index.SourceIndex!.Name,
                                sourceIndex: index.SourceIndex,
                                targetIndex: index.TargetIndex),

            _ => null
        };
    }

    private static SchemaChangeOperation CreatePrimaryKeyOperation(
        TableComparisonResult table,
        IndexComparisonResult index)
    {
        // All primary-key steps are ReviewRequired and use the fixed index name "PRIMARY", so
        // ObjectName reads like "orders [Index: PRIMARY]". Identical never reaches this switch
        // because the caller returns first, and any other status throws.
        return index.Status switch
        {
            ComparisonStatus.SourceOnly =>
            new SchemaChangeOperation(
                SchemaChangeKind.AddPrimaryKey,
                SchemaChangeRisk.ReviewRequired,
                    tableName: table.Name,
                    columnName: null,
                    description:
                        "Primärschlüssel auf Tabelle „" +
                        table.Name + "“ hinzufügen.",
                    sourceTable: table.SourceTable,
                    targetTable: table.TargetTable,
                    indexName: "PRIMARY",
                    sourceIndex: index.SourceIndex),

            ComparisonStatus.TargetOnly =>
                        new SchemaChangeOperation(
                            SchemaChangeKind.DropPrimaryKey,
                            SchemaChangeRisk.ReviewRequired,
                            tableName: table.Name,
                            columnName: null,
                            description:
                                "Primärschlüssel von Tabelle „" +
                                table.Name + "“ entfernen.",
                            sourceTable: table.SourceTable,
                            targetTable: table.TargetTable,
                            indexName: "PRIMARY",
                            targetIndex: index.TargetIndex),

            ComparisonStatus.Different =>
                        new SchemaChangeOperation(
                            SchemaChangeKind.AlterPrimaryKey,
                            SchemaChangeRisk.ReviewRequired,
                            tableName: table.Name,
                            columnName: null,
                            description:
                                "Primärschlüssel von Tabelle „" +
                                table.Name + "“ ändern.",
                            sourceTable: table.SourceTable,
                            targetTable: table.TargetTable,
                            indexName: "PRIMARY",
                            sourceIndex: index.SourceIndex,
                            targetIndex: index.TargetIndex),

            _ => throw new ArgumentOutOfRangeException(
                nameof(index.Status),
                index.Status,
                "Der Indexstatus wird nicht unterstützt.")
        };
    }

    /// <summary>
    /// Example: a unique index yields ReviewRequired, and a non-unique index yields NonDestructive.
    /// </summary>
    private static SchemaChangeRisk DetermineCreateIndexRisk(DatabaseIndex index)
    {
        return index.IsUnique
            ? SchemaChangeRisk.ReviewRequired
            : SchemaChangeRisk.NonDestructive;
    }

    private static void AddTableOptionOperation(
    ICollection<SchemaChangeOperation> operations,
    TableComparisonResult table)
    {
        // Only tables whose comparison reports property differences get a step; that step then
        // needs both definitions and is always ReviewRequired.
        if (!table.HasTablePropertyDifferences)
        {
            return;
        }

        var sourceTable = table.SourceTable
            ?? throw new InvalidOperationException("Die Quelltabelle fehlt.");

        var targetTable = table.TargetTable
            ?? throw new InvalidOperationException("Die Zieltabelle fehlt.");

        operations.Add(
            new SchemaChangeOperation(
                SchemaChangeKind.AlterTableOptions,
                SchemaChangeRisk.ReviewRequired,
                            tableName: sourceTable.Name,
                            columnName: null,
                            description:
                                "Tabelleneigenschaften von „" +
                                sourceTable.Name + "“ ändern.",
                            sourceTable: sourceTable,
                            targetTable: targetTable));
    }

    private static void AddForeignKeyOperations(
        ICollection<SchemaChangeOperation> operations,
        TableComparisonResult table)
    {
        // Foreign keys are handled one at a time in the table's order; each non-identical key adds
        // one or two steps.
        foreach (var foreignKey in table.ForeignKeys)
        {
            switch (foreignKey.Status)
            {
                case ComparisonStatus.SourceOnly:
                    operations.Add(
                        CreateAddForeignKeyOperation(
                            table,
                            foreignKey.SourceForeignKey!));
                    break;

                case ComparisonStatus.TargetOnly:
                    // A removed key gets a DropForeignKey step unless the owning table's own
                    // status is TargetOnly; in that case no step is added for it here.
                    if (table.Status != ComparisonStatus.TargetOnly)
                    {
                        operations.Add(
                            CreateDropForeignKeyOperation(
                                table,
                                foreignKey.TargetForeignKey!));
                    }
                    break;

                case ComparisonStatus.Different:
                    // A changed key becomes two steps: a drop of the target definition followed by
                    // an add of the source definition, in that order. Example: if both keys are
                    // named fk_a, the list gets DropForeignKey fk_a and then AddForeignKey fk_a.
                    operations.Add(
                        CreateDropForeignKeyOperation(
                            table,
                            foreignKey.TargetForeignKey!));

                    operations.Add(
                        CreateAddForeignKeyOperation(
                            table,
                            foreignKey.SourceForeignKey!));
                    break;

                case ComparisonStatus.Identical:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(foreignKey.Status),
                        foreignKey.Status,
                        "Der Fremdschlüsselstatus wird nicht unterstützt.");
            }
        }
    }

    private static SchemaChangeOperation CreateAddForeignKeyOperation(
        TableComparisonResult table,
        DatabaseForeignKey foreignKey)
    {
        // Named after the source table and the key's own name; without a source table,
        // InvalidOperationException is thrown.
        var sourceTable = table.SourceTable
            ?? throw new InvalidOperationException("Die Quelltabelle fehlt.");

        return new SchemaChangeOperation(
            SchemaChangeKind.AddForeignKey,
            SchemaChangeRisk.ReviewRequired,
            sourceTable.Name,
            null,
            $"Fremdschlüssel „{foreignKey.Name}“ " +
            $"auf Tabelle „{sourceTable.Name}“ " +
            "hinzufügen.",
            sourceTable: sourceTable,
            targetTable: table.TargetTable,
            foreignKeyName: foreignKey.Name,
            sourceForeignKey: foreignKey);
    }

    private static SchemaChangeOperation CreateDropForeignKeyOperation(
        TableComparisonResult table,
        DatabaseForeignKey foreignKey)
    {
        // Always ReviewRequired and built as an ordinary step, so IsDependencyOperation stays
        // false and no dependency target table is set here.
        var targetTable = table.TargetTable
            ?? throw new InvalidOperationException("Die Zieltabelle fehlt.");

        return new SchemaChangeOperation(
            SchemaChangeKind.DropForeignKey,
            SchemaChangeRisk.ReviewRequired,
            targetTable.Name,
            null,
            $"Fremdschlüssel „{foreignKey.Name}“ " +
            $"von Tabelle „{targetTable.Name}“ " +
            "entfernen.",
            sourceTable: table.SourceTable,
            targetTable: targetTable,
            foreignKeyName: foreignKey.Name,
            targetForeignKey: foreignKey);
    }
}
