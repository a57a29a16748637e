/*
 * Renders a foreign key as a MySQL CONSTRAINT … FOREIGN KEY … REFERENCES clause, or reports in
 * German why it cannot. TryBuild first checks the referential actions against the source table. It
 * then finds every key column in that table and quotes the source and referenced columns in key
 * order. Next it picks the database that qualifies the referenced table, and finally it writes
 * both ON UPDATE and ON DELETE explicitly. Metadata that is rejected produces false, a null
 * definition and the reason in issue.
 */
using System.Linq;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.SqlGeneration.MySql;

/// <summary>
/// Erzeugt MySQL-<c>FOREIGN KEY</c>-Definitionen aus importiertem Metadaten.
/// </summary>
internal sealed class MySqlForeignKeyDefinitionBuilder
{
    /// <summary>
    /// Erstellt die Definition eines Fremdschlüssels.
    /// </summary>
    /// <param name="foreignKey">Der zu erstellende Fremdschlüssel.</param>
    /// <param name="sourceTable">
    /// Die Tabelle, in der der Fremdschlüssel definiert ist.
    /// </param>
    /// <param name="targetDatabaseName">
    /// Die Zieldatenbank, die beim Erstellen verwendet wird.
    /// </param>
    /// <param name="definition">
    /// Enthält die erzeugte Fremdschlüsseldefinition bei Erfolg.
    /// </param>
    /// <param name="issue">
    /// Enthält die Ursache des Konflikts, falls keine Definition erzeugt werden
    /// kann.
    /// </param>
    /// <returns>
    /// <see langword="true"/>, wenn die Definition erzeugt wurde.
    /// </returns>
    public bool TryBuild(
        DatabaseForeignKey foreignKey,
        DatabaseTable sourceTable,
        string targetDatabaseName,
        out string? definition,
        out string? issue)
    {
        ArgumentNullException.ThrowIfNull(foreignKey);
        ArgumentNullException.ThrowIfNull(sourceTable);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDatabaseName);

        // Both out values are reset first, so every early return leaves the definition null.
        definition = null;
        issue = null;

        // The actions are checked before the column lookup, so a SET DEFAULT action is reported
        // even when columns are also missing.
        if (!ValidateReferentialActions(
                foreignKey,
                sourceTable,
                out issue))
        {
            return false;
        }

        List<string> sourceColumns = [];
        List<string> referencedColumns = [];

        foreach (DatabaseForeignKeyColumn column in foreignKey.Columns)
        {
            // The lookup ignores case, but the name written into the clause is the foreign key's
            // own ColumnName, not the table's spelling of it.
            DatabaseColumn? sourceColumn = sourceTable.Columns.FirstOrDefault(
                tableColumn => string.Equals(
                    tableColumn.Name,
                    column.ColumnName,
                    StringComparison.OrdinalIgnoreCase));

            if (sourceColumn is null)
            {
                issue =
                    $"Die Fremdschlüsselspalte " +
                    $"„{column.ColumnName}“ wurde in " +
                    $"der Tabelle „{sourceTable.Name}“ " +
                    "nicht gefunden.";
                return false;
            }

            sourceColumns.Add(
                MySqlIdentifierQuoter.Quote(column.ColumnName));

            referencedColumns.Add(
                MySqlIdentifierQuoter.Quote(
                    column.ReferencedColumnName));
        }

        string referencedDatabaseName = GetReferencedDatabaseName(
            foreignKey,
            sourceTable,
            targetDatabaseName);

        string referencedObjectName = MySqlIdentifierQuoter.QuoteQualified(
            referencedDatabaseName,
            foreignKey.ReferencedTableName);

        // A key fk_o on column cid that references shop.customers(id), with Restrict on update and
        // Cascade on delete, gives CONSTRAINT `fk_o` FOREIGN KEY (`cid`) REFERENCES
        // `shop`.`customers` (`id`) ON UPDATE RESTRICT ON DELETE CASCADE.
        definition =
            $"CONSTRAINT {MySqlIdentifierQuoter.Quote(foreignKey.Name)} " +
            $"FOREIGN KEY ({string.Join(", ", sourceColumns)}) " +
            $"REFERENCES {referencedObjectName} " +
            $"({string.Join(", ", referencedColumns)}) " +
            $"ON UPDATE " +
            $"{FormatReferentialAction(foreignKey.UpdateAction)} " +
            $"ON DELETE " +
            $"{FormatReferentialAction(foreignKey.DeleteAction)}";

        return true;
    }

    private static bool ValidateReferentialActions(
        DatabaseForeignKey foreignKey,
        DatabaseTable sourceTable,
        out string? issue)
    {
        // SET DEFAULT on either action blocks the whole key, so the SetDefault arm of
        // FormatReferentialAction is never reached through TryBuild.
        if (foreignKey.UpdateAction == DatabaseReferentialAction.SetDefault
            || foreignKey.DeleteAction == DatabaseReferentialAction.SetDefault)
        {
            issue =
                "SET DEFAULT wird für MySQL-Fremdschlüssel nicht " +
                "unterstützt.";
            return false;
        }

        // Only SET NULL requires nullable columns; without it, validation succeeds at once.
        bool requiresNullableColumns =
            foreignKey.UpdateAction == DatabaseReferentialAction.SetNull
            || foreignKey.DeleteAction == DatabaseReferentialAction.SetNull;

        if (!requiresNullableColumns)
        {
            issue = null;
            return true;
        }

        foreach (DatabaseForeignKeyColumn foreignKeyColumn
                 in foreignKey.Columns)
        {
            DatabaseColumn? sourceColumn = sourceTable.Columns.FirstOrDefault(
                column => string.Equals(
                    column.Name,
                    foreignKeyColumn.ColumnName,
                    StringComparison.OrdinalIgnoreCase));

            if (sourceColumn is null)
            {
                issue =
                    $"Die Fremdschlüsselspalte " +
                    $"„{foreignKeyColumn.ColumnName}“ " +
                    "wurde nicht gefunden.";
                return false;
            }

            // Every key column must allow NULL, and a single NOT NULL column blocks the whole key.
            if (!sourceColumn.IsNullable)
            {
                issue =
                    $"Der Fremdschlüssel verwendet " +
                    $"SET NULL, aber die Spalte " +
                    $"„{foreignKeyColumn.ColumnName}“ " +
                    "erlaubt keine NULL-Werte.";
                return false;
            }
        }

        issue = null;
        return true;
    }

    private static string GetReferencedDatabaseName(
        DatabaseForeignKey foreignKey,
        DatabaseTable sourceTable,
        string targetDatabaseName)
    {
        // If the referenced schema differs from the source table's schema (ignoring case), that
        // referenced schema is kept; otherwise the reference points to the target database. With
        // source schema dev, referenced schema dev and target prod, the table is qualified as
        // `prod`; a referenced schema named lookup stays `lookup`.
        if (!string.Equals(
                foreignKey.ReferencedSchemaName,
                sourceTable.SchemaName,
                StringComparison.OrdinalIgnoreCase))
        {
            return foreignKey.ReferencedSchemaName;
        }

        return targetDatabaseName;
    }

    /// <summary>
    /// Enum values outside the five listed throw ArgumentOutOfRangeException instead of writing
    /// unknown text.
    /// </summary>
    private static string FormatReferentialAction(
        DatabaseReferentialAction action)
        => action switch
        {
            DatabaseReferentialAction.Restrict => "RESTRICT",
            DatabaseReferentialAction.Cascade => "CASCADE",
            DatabaseReferentialAction.SetNull => "SET NULL",
            DatabaseReferentialAction.NoAction => "NO ACTION",
            DatabaseReferentialAction.SetDefault => "SET DEFAULT",
            _ => throw new ArgumentOutOfRangeException(
                nameof(action),
                action,
                "Die Referenzaktion wird nicht " +
                "unterstützt.")
        };
}
