/*
 * Turns a planned schema change into localized display text: an object label, a sentence
 * describing the change and a risk label. The object label uses the most specific name present,
 * checking column, then index, then foreign key, and falls back to the table. Each kind has its
 * own description template. Table-level kinds receive only the table name, and every other kind
 * receives the leaf object name followed by the table name.
 */
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;

namespace DBCompare.App.Services;

internal static class SchemaChangeOperationText
{
    public static string CreateObjectName(
        SchemaChangeOperation operation,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(localizationService);

        // A column label is built as "table.column" without a template, so it looks the same in
        // every language.
        if (operation.ColumnName is not null)
        {
            return $"{operation.TableName}.{operation.ColumnName}";
        }

        if (operation.IndexName is not null)
        {
            return localizationService.Format(
                "ChangePlan.Object.IndexFormat",
                operation.TableName,
                operation.IndexName);
        }

        if (operation.ForeignKeyName is not null)
        {
            return localizationService.Format(
                "ChangePlan.Object.ForeignKeyFormat",
                operation.TableName,
                operation.ForeignKeyName);
        }

        // Used when no column, index or foreign key name is set.
        return operation.TableName;
    }

    public static string CreateDescription(
        SchemaChangeOperation operation,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(localizationService);

        var template = operation.Kind switch
        {
            SchemaChangeKind.CreateTable =>
                "ChangePlan.Operation.Description.CreateTableFormat",
            SchemaChangeKind.DropTable =>
                "ChangePlan.Operation.Description.DropTableFormat",
            SchemaChangeKind.AddColumn =>
                "ChangePlan.Operation.Description.AddColumnFormat",
            SchemaChangeKind.DropColumn =>
                "ChangePlan.Operation.Description.DropColumnFormat",
            SchemaChangeKind.AlterColumn =>
                "ChangePlan.Operation.Description.AlterColumnFormat",
            SchemaChangeKind.AddPrimaryKey =>
                "ChangePlan.Operation.Description.AddPrimaryKeyFormat",
            SchemaChangeKind.DropPrimaryKey =>
                "ChangePlan.Operation.Description.DropPrimaryKeyFormat",
            SchemaChangeKind.AlterPrimaryKey =>
                "ChangePlan.Operation.Description.AlterPrimaryKeyFormat",
            SchemaChangeKind.CreateIndex =>
                "ChangePlan.Operation.Description.CreateIndexFormat",
            SchemaChangeKind.DropIndex =>
                "ChangePlan.Operation.Description.DropIndexFormat",
            SchemaChangeKind.RecreateIndex =>
                "ChangePlan.Operation.Description.RecreateIndexFormat",
            SchemaChangeKind.AlterTableOptions =>
                "ChangePlan.Operation.Description.AlterTableOptionsFormat",
            SchemaChangeKind.AddForeignKey =>
                "ChangePlan.Operation.Description.AddForeignKeyFormat",
            SchemaChangeKind.DropForeignKey =>
                "ChangePlan.Operation.Description.DropForeignKeyFormat",
            _ =>
                "ChangePlan.Operation.Description.UnknownFormat"
        };

        // Table-level kinds, primary key changes included, pass one argument; all other kinds,
        // unknown ones included, pass two with the leaf name first. For example, AddColumn on
        // table orders with column total passes ("total", "orders").
        return operation.Kind is SchemaChangeKind.CreateTable or
            SchemaChangeKind.DropTable or
            SchemaChangeKind.AlterTableOptions or
            SchemaChangeKind.AddPrimaryKey or
            SchemaChangeKind.DropPrimaryKey or
            SchemaChangeKind.AlterPrimaryKey
            ? localizationService.Format(template, operation.TableName)
            : localizationService.Format(
                template,
                CreateLeafObjectName(operation),
                operation.TableName);
    }

    public static string GetRiskText(
        SchemaChangeRisk risk,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        // Unrecognised risk values map to the unknown key instead of throwing.
        return localizationService.GetString(risk switch
        {
            SchemaChangeRisk.NonDestructive => "ChangePlan.Risk.NonDestructive",
            SchemaChangeRisk.ReviewRequired => "ChangePlan.Risk.ReviewRequired",
            SchemaChangeRisk.Destructive => "ChangePlan.Risk.Destructive",
            _ => "ChangePlan.Risk.Unknown"
        });
    }

    /// <summary>
    /// Uses the same precedence as CreateObjectName but returns the bare name, without the table
    /// prefix.
    /// </summary>
    private static string CreateLeafObjectName(SchemaChangeOperation operation) =>
        operation.ColumnName ??
        operation.IndexName ??
        operation.ForeignKeyName ??
        operation.TableName;
}
