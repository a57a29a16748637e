/*
 * Supplies the English text that the MySQL script generator places into a change script: the
 * title, the target-database line, the review and limitation notices, the risk labels and a
 * one-sentence description of each planned change. Texts that depend on an operation read the
 * table, column, index and foreign-key names from a SchemaChangeOperation. The blocked-operation
 * notice and the fallback description both use CreateObjectName to label the affected object. The
 * class holds no state, so one instance can serve any number of scripts.
 */
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.SqlGeneration.Abstractions;

namespace DBCompare.SqlGeneration.MySql;

/// <summary>
/// Englische Textbausteine für MySQL.
/// </summary>
public sealed class EnglishSqlGenerationScriptTextProvider : ISqlGenerationScriptTextProvider
{
    /// <inheritdoc />
    public string ScriptTitle => "SchemaWerk – MySQL schema changes";

    /// <inheritdoc />
    public string FormatTargetDatabase(string quotedDatabaseName)
    {
        // The name arrives already quoted by the caller and is inserted unchanged. Null, empty or
        // whitespace-only names throw ArgumentException instead of producing a heading with no
        // name.
        ArgumentException.ThrowIfNullOrWhiteSpace(quotedDatabaseName);

        return $"Target database: {quotedDatabaseName}";
    }

    /// <inheritdoc />
    public string ReviewBeforeExecution
        => "Review the entire script before execution.";

    /// <inheritdoc />
    public string CurrentLimitationsNotice
        => "Current release note: primary keys, indexes, UNIQUE constraints, " +
           "foreign keys, and table options are generated for standard cases. " +
           "Unusual index, foreign-key, or table-option combinations still " +
           "require careful manual review.";

    /// <inheritdoc />
    public string UngeneratedChangesTitle
        => "Changes not generated automatically";

    /// <inheritdoc />
    public string FormatBlockedOperation(SchemaChangeOperation operation)
    {
        // Null is rejected here because CreateObjectName reads the operation's properties without
        // checking it.
        ArgumentNullException.ThrowIfNull(operation);

        return $"BLOCKED: {CreateObjectName(operation)}: This change could " +
               "not be generated automatically. Review the issue list in " +
               "SchemaWerk.";
    }

    /// <inheritdoc />
    public string NoExecutableStatements
        => "No executable SQL statements were generated.";

    /// <inheritdoc />
    public string GetRiskText(SchemaChangeRisk risk)
        => risk switch
        {
            SchemaChangeRisk.NonDestructive =>
                "Risk: non-destructive",
            SchemaChangeRisk.ReviewRequired =>
                "Risk: review required",
            SchemaChangeRisk.Destructive =>
                "Risk: destructive – possible data loss",
            _ => "Risk: unknown"
        };

    /// <inheritdoc />
    public string GetOperationDescription(SchemaChangeOperation operation)
    {
        // Null is rejected before Kind is read, so a missing operation fails with an argument
        // error rather than a null dereference.
        ArgumentNullException.ThrowIfNull(operation);

        // Each listed kind names only the properties relevant to it: an AddColumn for table orders
        // and column total yields “Add column “total” to table “orders”.” Any other kind falls to
        // the generic sentence, which labels the object through CreateObjectName.
        return operation.Kind switch
        {
            SchemaChangeKind.CreateTable =>
                $"Create table “{operation.TableName}” in the target " +
                "database.",
            SchemaChangeKind.DropTable =>
                $"Drop table “{operation.TableName}” from the target " +
                "database.",
            SchemaChangeKind.AddColumn =>
                $"Add column “{operation.ColumnName}” to table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.DropColumn =>
                $"Drop column “{operation.ColumnName}” from table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.AlterColumn =>
                $"Alter column “{operation.ColumnName}” in table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.AddPrimaryKey =>
                $"Add the primary key of table “{operation.TableName}”.",
            SchemaChangeKind.DropPrimaryKey =>
                $"Drop the primary key of table “{operation.TableName}”.",
            SchemaChangeKind.AlterPrimaryKey =>
                $"Alter the primary key of table “{operation.TableName}”.",
            SchemaChangeKind.CreateIndex =>
                $"Create index “{operation.IndexName}” on table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.DropIndex =>
                $"Drop index “{operation.IndexName}” from table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.RecreateIndex =>
                $"Recreate index “{operation.IndexName}” on table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.AlterTableOptions =>
                $"Alter the options of table “{operation.TableName}”.",
            SchemaChangeKind.AddForeignKey =>
                $"Add foreign key “{operation.ForeignKeyName}” to table " +
                $"“{operation.TableName}”.",
            SchemaChangeKind.DropForeignKey =>
                $"Drop foreign key “{operation.ForeignKeyName}” from table " +
                $"“{operation.TableName}”.",
            _ => $"Apply the planned schema change to " +
                 $"“{CreateObjectName(operation)}”."
        };
    }

    /// <summary>
    /// Picks the most specific label by checking ColumnName, then IndexName, then ForeignKeyName,
    /// so an operation carrying both a column and an index name is labelled by its column. Table
    /// orders with index ix_total gives "orders [index: ix_total]"; with none of the three set, the
    /// bare table name is returned.
    /// </summary>
    private static string CreateObjectName(SchemaChangeOperation operation)
    {
        if (operation.ColumnName is not null)
        {
            return $"{operation.TableName}.{operation.ColumnName}";
        }

        if (operation.IndexName is not null)
        {
            return $"{operation.TableName} " +
                   $"[index: {operation.IndexName}]";
        }

        if (operation.ForeignKeyName is not null)
        {
            return $"{operation.TableName} " +
                   $"[foreign key: {operation.ForeignKeyName}]";
        }

        return operation.TableName;
    }
}
