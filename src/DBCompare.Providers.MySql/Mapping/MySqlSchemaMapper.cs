/*
 * Builds the provider-independent schema model from flat MySQL metadata rows, one row per column,
 * index column or foreign-key column. CreateSchema groups column rows by table name and attaches
 * that table's index rows, foreign-key rows and table-level row. CreateTable then groups index
 * rows by index name and foreign-key rows by constraint name to build each index and constraint.
 * Each column's Extra text is parsed into the auto-increment flag, the default-generated flag and
 * the on-update expression.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Providers.MySql.Mapping;

/// <summary>
/// Represents table-level MySQL metadata that is not stored in the standard
/// column metadata projection.
/// </summary>
internal sealed record MySqlTableMetadata(
    string SchemaName,
    string TableName,
    string? Engine,
    string? CharacterSetName,
    string? CollationName);

/// <summary>
/// Maps MySQL metadata into the provider-independent schema model.
/// </summary>
internal static class MySqlSchemaMapper
{
    /// <summary>
    /// Builds the provider-independent schema model for one MySQL database.
    /// </summary>
    public static DatabaseSchema CreateSchema(
        string databaseName,
        IEnumerable<MySqlColumnMetadata> columnMetadata,
        IEnumerable<MySqlIndexMetadata>? indexMetadata = null,
        IEnumerable<MySqlTableMetadata>? tableMetadata = null,
        IEnumerable<MySqlForeignKeyMetadata>? foreignKeyMetadata = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);
        ArgumentNullException.ThrowIfNull(columnMetadata);

        // Each input is enumerated once into an array, so the grouping and lookups below do not
        // re-run a lazy source.
        var columns = columnMetadata.ToArray();
        var indexes = indexMetadata?.ToArray() ?? [];
        var tables = tableMetadata?.ToArray() ?? [];
        var foreignKeys = foreignKeyMetadata?.ToArray() ?? [];
        var foreignKeysByTable = foreignKeys.ToLookup(
            metadata => metadata.TableName,
            StringComparer.Ordinal);
        // ToDictionary throws if two table-level rows share a table name (compared ordinally), so
        // the table metadata must hold at most one row per table.
        var tableMetadataByName = tables.ToDictionary(
            metadata => metadata.TableName,
            StringComparer.Ordinal);
        var indexesByTable = indexes.ToLookup(metadata => metadata.TableName, StringComparer.Ordinal);
        // Only column rows create tables: index, foreign-key or table rows for a name with no
        // column rows are dropped. For a table with no index or foreign-key rows, the lookup
        // indexer returns an empty sequence.
        var databaseTables = columns
            .GroupBy(metadata => metadata.TableName, StringComparer.Ordinal)
            .Select(group =>
            {
                // When no table-level row exists, tableMetadata stays null, and CreateTable then
                // sets the table's engine, character set and collation to null.
                _ = tableMetadataByName.TryGetValue(group.Key, out var tableMetadata);
                return CreateTable(
                    databaseName,
                    group.Key,
                    group,
                    indexesByTable[group.Key],
                    tableMetadata,
                    foreignKeysByTable[group.Key]);
            })
            .ToArray();

        return new DatabaseSchema(databaseName, databaseTables);
    }

    private static DatabaseTable CreateTable(
        string schemaName,
        string tableName,
        IEnumerable<MySqlColumnMetadata> columnMetadata,
        IEnumerable<MySqlIndexMetadata> indexMetadata,
        MySqlTableMetadata? tableMetadata,
        IEnumerable<MySqlForeignKeyMetadata> foreignKeyMetadata)
    {
        var columns = columnMetadata.Select(CreateColumn).ToArray();
        var indexes = indexMetadata
            .GroupBy(metadata => metadata.IndexName, StringComparer.Ordinal)
            .Select(CreateIndex)
            .ToArray();
        // Constraint names are grouped case-insensitively, so "FK_a" and "fk_a" form one foreign
        // key, while index names are grouped ordinally.
        var foreignKeys = foreignKeyMetadata
            .GroupBy(metadata => metadata.ConstraintName, StringComparer.OrdinalIgnoreCase)
            .Select(CreateForeignKey)
            .ToArray();

        return new DatabaseTable(
            schemaName,
            tableName,
            columns,
            indexes,
            tableMetadata?.Engine,
            tableMetadata?.CharacterSetName,
            tableMetadata?.CollationName,
            foreignKeys);
    }

    private static DatabaseColumn CreateColumn(MySqlColumnMetadata metadata)
    {
        return new DatabaseColumn(
            metadata.ColumnName,
            metadata.DataType,
            metadata.ColumnType,
            metadata.IsNullable,
            metadata.DefaultValue,
            ContainsAutoIncrement(metadata.Extra),
            metadata.OrdinalPosition,
            metadata.CharacterSetName,
            metadata.CollationName,
            ContainsDefaultGenerated(metadata.Extra),
            ExtractOnUpdateExpression(metadata.Extra));
    }

    /// <summary>
    /// This is a substring match anywhere in Extra, in any letter case.
    /// </summary>
    private static bool ContainsAutoIncrement(string extra)
    {
        return extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is a case-insensitive substring match, so an Extra value such as "DEFAULT_GENERATED on
    /// update CURRENT_TIMESTAMP" sets both this flag and an on-update expression.
    /// </summary>
    private static bool ContainsDefaultGenerated(string extra)
    {
        return extra.Contains("DEFAULT_GENERATED", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExtractOnUpdateExpression(string extra)
    {
        // With Extra "DEFAULT_GENERATED on update CURRENT_TIMESTAMP", the match is at 18, and the
        // text after the 10-character marker gives "CURRENT_TIMESTAMP".
        var onUpdateIndex = extra.IndexOf("on update ", StringComparison.OrdinalIgnoreCase);
        if (onUpdateIndex < 0)
        {
            return null;
        }

        var expression = extra[(onUpdateIndex + "on update ".Length)..].Trim();
        // A trailing " DEFAULT_GENERATED" is cut off, so "on update now() DEFAULT_GENERATED"
        // yields "now()". An empty result after trimming is returned as null.
        var defaultGeneratedIndex = expression.IndexOf(
            " DEFAULT_GENERATED",
            StringComparison.OrdinalIgnoreCase);
        if (defaultGeneratedIndex >= 0)
        {
            expression = expression[..defaultGeneratedIndex].Trim();
        }

        return expression.Length == 0 ? null : expression;
    }

    private static DatabaseIndex CreateIndex(IGrouping<string, MySqlIndexMetadata> group)
    {
        // Name, uniqueness, type and visibility come only from the group's first row; these values
        // on the group's other rows are ignored.
        var firstMetadata = group.First();
        // Rows are sorted by Sequence, so the order of the input rows does not affect the index's
        // column order.
        var columns = group
            .OrderBy(metadata => metadata.Sequence)
            .Select(CreateIndexColumn)
            .ToArray();

        return new DatabaseIndex(
            firstMetadata.IndexName,
            firstMetadata.IsUnique,
            string.Equals(firstMetadata.IndexName, "PRIMARY", StringComparison.Ordinal),
            firstMetadata.IndexType,
            firstMetadata.IsVisible,
            columns);
    }

    private static DatabaseIndexColumn CreateIndexColumn(MySqlIndexMetadata metadata)
    {
        return new DatabaseIndexColumn(
            metadata.Sequence,
            metadata.ColumnName,
            metadata.Expression,
            MapSortDirection(metadata.Collation),
            metadata.PrefixLength);
    }

    private static DatabaseIndexSortDirection MapSortDirection(string? collation)
    {
        // "A" and "D" match in either case; null or any other value maps to Unspecified rather
        // than throwing.
        return collation?.ToUpperInvariant() switch
        {
            "A" => DatabaseIndexSortDirection.Ascending,
            "D" => DatabaseIndexSortDirection.Descending,
            _ => DatabaseIndexSortDirection.Unspecified
        };
    }

    private static DatabaseForeignKey CreateForeignKey(IGrouping<string, MySqlForeignKeyMetadata> group)
    {
        // The referenced schema, referenced table and rules come from the first row; column pairs
        // are ordered by Sequence.
        var firstMetadata = group.First();
        var columns = group
            .OrderBy(metadata => metadata.Sequence)
            .Select(metadata => new DatabaseForeignKeyColumn(
                metadata.Sequence,
                metadata.ColumnName,
                metadata.ReferencedColumnName))
            .ToArray();

        return new DatabaseForeignKey(
            firstMetadata.ConstraintName,
            firstMetadata.ReferencedSchemaName,
            firstMetadata.ReferencedTableName,
            MapReferentialAction(firstMetadata.UpdateRule),
            MapReferentialAction(firstMetadata.DeleteRule),
            columns);
    }

    private static DatabaseReferentialAction MapReferentialAction(string value)
    {
        // The value is trimmed and upper-cased, so " cascade " maps to Cascade. Any unlisted value
        // throws, and because this runs inside the ToArray calls, the whole CreateSchema call
        // fails.
        return value.Trim().ToUpperInvariant() switch
        {
            "RESTRICT" => DatabaseReferentialAction.Restrict,
            "CASCADE" => DatabaseReferentialAction.Cascade,
            "SET NULL" => DatabaseReferentialAction.SetNull,
            "NO ACTION" => DatabaseReferentialAction.NoAction,
            "SET DEFAULT" => DatabaseReferentialAction.SetDefault,
            _ => throw new InvalidOperationException($"Die Referenzaktion „{value}“ wird nicht unterstützt.")
        };
    }
}
