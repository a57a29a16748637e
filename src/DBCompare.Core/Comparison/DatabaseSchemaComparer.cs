/*
 * Compares two schema snapshots and builds a tree of results: tables, then for each table its
 * columns, indexes, foreign keys and table options. At every level the same pattern repeats: both
 * sides are keyed by name, the union of names is walked in a stable order, and each pair is
 * classified as SourceOnly, TargetOnly, Identical or Different. Different pairs also carry a list
 * of difference kinds. The class keeps no state, so each call to Compare is independent.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Compares two database schemas table by table, including columns, indexes, foreign keys
/// and table options, matching objects by name.
/// </summary>
public sealed class DatabaseSchemaComparer : IDatabaseSchemaComparer
{
    /// <summary>
    /// Table names are keyed by ordinal (case-sensitive) comparison, while columns, indexes and
    /// foreign keys use case-insensitive names. A table named "Orders" on one side and "orders" on
    /// the other is therefore reported as two one-sided tables.
    /// </summary>
    public SchemaComparisonResult Compare(DatabaseSchema sourceSchema, DatabaseSchema targetSchema)
    {
        ArgumentNullException.ThrowIfNull(sourceSchema);
        ArgumentNullException.ThrowIfNull(targetSchema);

        // ToDictionary throws ArgumentException if one schema has two tables with the same name,
        // so each schema's table names must be unique under ordinal comparison.
        var sourceTables = sourceSchema.Tables.ToDictionary(table => table.Name, StringComparer.Ordinal);
        var targetTables = targetSchema.Tables.ToDictionary(table => table.Name, StringComparer.Ordinal);
        // Names are sorted case-insensitively, and exact ties are broken ordinally, which keeps
        // the output order deterministic. For example "Orders" and "orders" sit next to each
        // other, with "Orders" first because 'O' sorts before 'o' ordinally.
        var comparisonTableNames = sourceTables.Keys
            .Concat(targetTables.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .ToArray();

        var tableComparisons = new List<TableComparisonResult>();
        foreach (var tableName in comparisonTableNames)
        {
            // TryGetValue leaves the variable null when the name is missing on that side. Every
            // name comes from the union of both key sets, so at least one of the two tables is
            // always non-null.
            sourceTables.TryGetValue(tableName, out var sourceTable);
            targetTables.TryGetValue(tableName, out var targetTable);
            tableComparisons.Add(CompareTable(sourceTable, targetTable));
        }

        return new SchemaComparisonResult(sourceSchema.Name, targetSchema.Name, tableComparisons);
    }

    private static TableComparisonResult CompareTable(DatabaseTable? sourceTable, DatabaseTable? targetTable)
    {
        if (sourceTable is null)
        {
            // The null-forgiving operator relies on the caller's guarantee that both tables are
            // never null together.
            return CreateTargetOnlyTableResult(targetTable!);
        }

        if (targetTable is null)
        {
            return CreateSourceOnlyTableResult(sourceTable);
        }

        var columns = CompareColumns(sourceTable, targetTable);
        var indexes = CompareIndexes(sourceTable, targetTable);
        var tableDifferences = CompareTableProperties(sourceTable, targetTable);
        var foreignKeys = CompareForeignKeys(sourceTable, targetTable);
        // A table counts as Identical only when its options match and every child result is
        // Identical. Any one-sided column, index or foreign key makes the whole table Different.
        var status = tableDifferences.Count == 0
            && columns.All(column => column.Status == ComparisonStatus.Identical)
            && indexes.All(index => index.Status == ComparisonStatus.Identical)
            && foreignKeys.All(foreignKey => foreignKey.Status == ComparisonStatus.Identical)
                ? ComparisonStatus.Identical
                : ComparisonStatus.Different;

        return new TableComparisonResult(sourceTable, targetTable, status, columns, indexes, tableDifferences, foreignKeys);
    }

    private static IReadOnlyList<ColumnComparisonResult> CompareColumns(
        DatabaseTable sourceTable,
        DatabaseTable targetTable)
    {
        // Column names are matched case-insensitively, so two columns in one table whose names
        // differ only by case make ToDictionary throw.
        var sourceColumns = sourceTable.Columns.ToDictionary(column => column.Name, StringComparer.OrdinalIgnoreCase);
        var targetColumns = targetTable.Columns.ToDictionary(column => column.Name, StringComparer.OrdinalIgnoreCase);
        // Columns are ordered by their position in the source, falling back to the target position
        // for target-only columns, with ties broken by name. For example, if the source has id(1)
        // and name(2) and the target has id(1), email(2) and name(3), the order is id, email,
        // name, because email and name tie at 2.
        var columnNames = sourceColumns.Keys
            .Concat(targetColumns.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => sourceColumns.TryGetValue(name, out var sourceColumn)
                ? sourceColumn.OrdinalPosition
                : targetColumns[name].OrdinalPosition)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var results = new List<ColumnComparisonResult>();
        foreach (var columnName in columnNames)
        {
            sourceColumns.TryGetValue(columnName, out var sourceColumn);
            targetColumns.TryGetValue(columnName, out var targetColumn);
            results.Add(CompareColumn(sourceColumn, targetColumn));
        }

        return results;
    }

    private static ColumnComparisonResult CompareColumn(DatabaseColumn? sourceColumn, DatabaseColumn? targetColumn)
    {
        if (sourceColumn is null)
        {
            return new ColumnComparisonResult(null, targetColumn, ComparisonStatus.TargetOnly);
        }

        if (targetColumn is null)
        {
            return new ColumnComparisonResult(sourceColumn, null, ComparisonStatus.SourceOnly);
        }

        // Because matching is case-insensitive but the Name check is ordinal, a case-only rename
        // such as "Id" versus "id" pairs the two columns and reports a Name difference.
        var differences = CompareColumnProperties(sourceColumn, targetColumn);
        var status = differences.Count == 0 ? ComparisonStatus.Identical : ComparisonStatus.Different;
        return new ColumnComparisonResult(sourceColumn, targetColumn, status, differences);
    }

    private static IReadOnlyList<IndexComparisonResult> CompareIndexes(DatabaseTable sourceTable, DatabaseTable targetTable)
    {
        var results = new List<IndexComparisonResult>();
        // The primary key is compared first and on its own, and it is included whenever either
        // side has one. A key present on one side only yields a one-sided result.
        if (sourceTable.PrimaryKey is not null || targetTable.PrimaryKey is not null)
        {
            results.Add(CompareIndex(sourceTable.PrimaryKey, targetTable.PrimaryKey));
        }

        // Entries flagged IsPrimary are filtered out so that the primary key is reported only
        // through the PrimaryKey pair above.
        var sourceIndexes = sourceTable.Indexes
            .Where(index => !index.IsPrimary)
            .ToDictionary(index => index.Name, StringComparer.OrdinalIgnoreCase);
        var targetIndexes = targetTable.Indexes
            .Where(index => !index.IsPrimary)
            .ToDictionary(index => index.Name, StringComparer.OrdinalIgnoreCase);
        var indexNames = sourceIndexes.Keys
            .Concat(targetIndexes.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .ToArray();

        foreach (var indexName in indexNames)
        {
            sourceIndexes.TryGetValue(indexName, out var sourceIndex);
            targetIndexes.TryGetValue(indexName, out var targetIndex);
            results.Add(CompareIndex(sourceIndex, targetIndex));
        }

        return results;
    }

    /// <summary>
    /// Names are never compared here, so the two primary keys are paired and judged only by their
    /// properties, even if their names differ.
    /// </summary>
    private static IndexComparisonResult CompareIndex(DatabaseIndex? sourceIndex, DatabaseIndex? targetIndex)
    {
        if (sourceIndex is null)
        {
            return new IndexComparisonResult(null, targetIndex, ComparisonStatus.TargetOnly);
        }

        if (targetIndex is null)
        {
            return new IndexComparisonResult(sourceIndex, null, ComparisonStatus.SourceOnly);
        }

        var differences = new List<IndexDifferenceKind>();
        if (sourceIndex.IsUnique != targetIndex.IsUnique)
        {
            differences.Add(IndexDifferenceKind.Unique);
        }

        if (sourceIndex.IsPrimary != targetIndex.IsPrimary)
        {
            differences.Add(IndexDifferenceKind.Primary);
        }

        // IndexType is compared case-insensitively, and two null values count as equal.
        if (!string.Equals(sourceIndex.IndexType, targetIndex.IndexType, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(IndexDifferenceKind.IndexType);
        }

        if (sourceIndex.IsVisible != targetIndex.IsVisible)
        {
            differences.Add(IndexDifferenceKind.Visibility);
        }

        if (!HaveSameKeyParts(sourceIndex.Columns, targetIndex.Columns))
        {
            differences.Add(IndexDifferenceKind.KeyParts);
        }

        var status = differences.Count == 0 ? ComparisonStatus.Identical : ComparisonStatus.Different;
        return new IndexComparisonResult(sourceIndex, targetIndex, status, differences);
    }

    /// <summary>
    /// Key parts are compared position by position, so the same columns listed in a different order
    /// make the index Different.
    /// </summary>
    private static bool HaveSameKeyParts(
        IReadOnlyList<DatabaseIndexColumn> sourceColumns,
        IReadOnlyList<DatabaseIndexColumn> targetColumns)
    {
        if (sourceColumns.Count != targetColumns.Count)
        {
            return false;
        }

        for (var i = 0; i < sourceColumns.Count; i++)
        {
            var sourceColumn = sourceColumns[i];
            var targetColumn = targetColumns[i];

            if (sourceColumn.Sequence != targetColumn.Sequence)
            {
                return false;
            }

            if (!string.Equals(sourceColumn.ColumnName, targetColumn.ColumnName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Expressions are trimmed and compared case-insensitively, so surrounding whitespace
            // and letter case are ignored. A missing expression matches only another missing one.
            if (!string.Equals(
                    sourceColumn.Expression?.Trim(),
                    targetColumn.Expression?.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (sourceColumn.SortDirection != targetColumn.SortDirection)
            {
                return false;
            }

            if (sourceColumn.PrefixLength != targetColumn.PrefixLength)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every property is checked without stopping early, so the result lists all the differences,
    /// not just the first one found.
    /// </summary>
    private static IReadOnlyList<ColumnDifferenceKind> CompareColumnProperties(
        DatabaseColumn sourceColumn,
        DatabaseColumn targetColumn)
    {
        var differences = new List<ColumnDifferenceKind>();

        if (!string.Equals(sourceColumn.Name, targetColumn.Name, StringComparison.Ordinal))
        {
            differences.Add(ColumnDifferenceKind.Name);
        }

        if (sourceColumn.IsDefaultValueExpression != targetColumn.IsDefaultValueExpression)
        {
            differences.Add(ColumnDifferenceKind.DefaultValueExpression);
        }

        // DataType and ColumnType are both compared, so a change in length or modifiers can show
        // up in ColumnType while DataType still matches.
        if (!string.Equals(sourceColumn.DataType, targetColumn.DataType, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(ColumnDifferenceKind.DataType);
        }

        if (!string.Equals(sourceColumn.ColumnType, targetColumn.ColumnType, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(ColumnDifferenceKind.ColumnType);
        }

        if (sourceColumn.IsNullable != targetColumn.IsNullable)
        {
            differences.Add(ColumnDifferenceKind.Nullable);
        }

        // DefaultValue is the one value compared case-sensitively. Defaults such as 'abc' and
        // 'ABC' therefore count as different.
        if (!string.Equals(sourceColumn.DefaultValue, targetColumn.DefaultValue, StringComparison.Ordinal))
        {
            differences.Add(ColumnDifferenceKind.DefaultValue);
        }

        if (sourceColumn.IsAutoIncrement != targetColumn.IsAutoIncrement)
        {
            differences.Add(ColumnDifferenceKind.AutoIncrement);
        }

        // Inserting one column early shifts the positions of all later columns. Each of those
        // columns is then reported Different for OrdinalPosition, even when nothing else about it
        // changed.
        if (sourceColumn.OrdinalPosition != targetColumn.OrdinalPosition)
        {
            differences.Add(ColumnDifferenceKind.OrdinalPosition);
        }

        // Character set and collation names are compared case-insensitively, and null equals only
        // null.
        if (!string.Equals(sourceColumn.CharacterSetName, targetColumn.CharacterSetName, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(ColumnDifferenceKind.CharacterSet);
        }

        if (!string.Equals(sourceColumn.CollationName, targetColumn.CollationName, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(ColumnDifferenceKind.Collation);
        }

        if (!string.Equals(sourceColumn.OnUpdateExpression, targetColumn.OnUpdateExpression, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(ColumnDifferenceKind.OnUpdateExpression);
        }

        return differences;
    }

    /// <summary>
    /// Every column, index and foreign key of a one-sided table is marked SourceOnly. The
    /// table-difference list is passed as null instead of empty, so consumers must handle null for
    /// one-sided tables.
    /// </summary>
    private static TableComparisonResult CreateSourceOnlyTableResult(DatabaseTable sourceTable)
    {
        var columns = sourceTable.Columns.Select(column => new ColumnComparisonResult(
            column,
            null,
            ComparisonStatus.SourceOnly)).ToArray();
        // Unlike CompareIndexes, this lists Indexes as they are, without filtering IsPrimary and
        // without adding PrimaryKey separately.
        var indexes = sourceTable.Indexes.Select(index => new IndexComparisonResult(
            index,
            null,
            ComparisonStatus.SourceOnly)).ToArray();
        var foreignKeys = sourceTable.ForeignKeys.Select(foreignKey => new ForeignKeyComparisonResult(
            foreignKey,
            null,
            ComparisonStatus.SourceOnly)).ToArray();

        return new TableComparisonResult(sourceTable, null, ComparisonStatus.SourceOnly, columns, indexes, null, foreignKeys);
    }

    /// <summary>
    /// Mirror of CreateSourceOnlyTableResult: every child is marked TargetOnly, and the table
    /// differences are null.
    /// </summary>
    private static TableComparisonResult CreateTargetOnlyTableResult(DatabaseTable targetTable)
    {
        var columns = targetTable.Columns.Select(column => new ColumnComparisonResult(
            null,
            column,
            ComparisonStatus.TargetOnly)).ToArray();
        var indexes = targetTable.Indexes.Select(index => new IndexComparisonResult(
            null,
            index,
            ComparisonStatus.TargetOnly)).ToArray();
        var foreignKeys = targetTable.ForeignKeys.Select(foreignKey => new ForeignKeyComparisonResult(
            null,
            foreignKey,
            ComparisonStatus.TargetOnly)).ToArray();

        return new TableComparisonResult(null, targetTable, ComparisonStatus.TargetOnly, columns, indexes, null, foreignKeys);
    }

    /// <summary>
    /// Only engine, default character set and default collation are compared, all
    /// case-insensitively, and any of them may be null.
    /// </summary>
    private static IReadOnlyList<TableDifferenceKind> CompareTableProperties(
        DatabaseTable sourceTable,
        DatabaseTable targetTable)
    {
        var differences = new List<TableDifferenceKind>();

        if (!string.Equals(sourceTable.Engine, targetTable.Engine, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(TableDifferenceKind.Engine);
        }

        if (!string.Equals(
                sourceTable.DefaultCharacterSetName,
                targetTable.DefaultCharacterSetName,
                StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(TableDifferenceKind.DefaultCharacterSet);
        }

        if (!string.Equals(
                sourceTable.DefaultCollationName,
                targetTable.DefaultCollationName,
                StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(TableDifferenceKind.DefaultCollation);
        }

        return differences;
    }

    private static IReadOnlyList<ForeignKeyComparisonResult> CompareForeignKeys(
        DatabaseTable sourceTable,
        DatabaseTable targetTable)
    {
        // Foreign keys are matched by name, case-insensitively. A duplicate name within one table
        // makes ToDictionary throw.
        var sourceForeignKeys = sourceTable.ForeignKeys.ToDictionary(
            foreignKey => foreignKey.Name,
            StringComparer.OrdinalIgnoreCase);
        var targetForeignKeys = targetTable.ForeignKeys.ToDictionary(
            foreignKey => foreignKey.Name,
            StringComparer.OrdinalIgnoreCase);
        // This uses the same ordering rule as indexes: case-insensitive sort with an ordinal
        // tie-break.
        var names = sourceForeignKeys.Keys
            .Concat(targetForeignKeys.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(name => name, StringComparer.Ordinal)
            .ToArray();

        var results = new List<ForeignKeyComparisonResult>();
        foreach (var name in names)
        {
            sourceForeignKeys.TryGetValue(name, out var sourceForeignKey);
            targetForeignKeys.TryGetValue(name, out var targetForeignKey);
            // The owning tables are passed along so that referenced schemas can be judged relative
            // to each table's own schema.
            results.Add(CompareForeignKey(sourceTable, targetTable, sourceForeignKey, targetForeignKey));
        }

        return results;
    }

    private static ForeignKeyComparisonResult CompareForeignKey(
        DatabaseTable sourceTable,
        DatabaseTable targetTable,
        DatabaseForeignKey? source,
        DatabaseForeignKey? target)
    {
        if (source is null)
        {
            return new ForeignKeyComparisonResult(null, target, ComparisonStatus.TargetOnly);
        }

        if (target is null)
        {
            return new ForeignKeyComparisonResult(source, null, ComparisonStatus.SourceOnly);
        }

        var differences = new List<ForeignKeyDifferenceKind>();
        // The schema check is relative rather than a plain name comparison, so that copies living
        // under different schema names can still match.
        if (!AreReferencedSchemasEquivalent(sourceTable, targetTable, source, target))
        {
            differences.Add(ForeignKeyDifferenceKind.ReferencedSchema);
        }

        // The referenced table name is compared ordinally, which is consistent with how table
        // names are matched in Compare.
        if (!string.Equals(source.ReferencedTableName, target.ReferencedTableName, StringComparison.Ordinal))
        {
            differences.Add(ForeignKeyDifferenceKind.ReferencedTable);
        }

        if (!HaveSameForeignKeyColumns(source.Columns, target.Columns))
        {
            differences.Add(ForeignKeyDifferenceKind.Columns);
        }

        // Update and delete actions are compared with !=, so they must be values that compare by
        // equality.
        if (source.UpdateAction != target.UpdateAction)
        {
            differences.Add(ForeignKeyDifferenceKind.UpdateAction);
        }

        if (source.DeleteAction != target.DeleteAction)
        {
            differences.Add(ForeignKeyDifferenceKind.DeleteAction);
        }

        return new ForeignKeyComparisonResult(
            source,
            target,
            differences.Count == 0 ? ComparisonStatus.Identical : ComparisonStatus.Different,
            differences);
    }

    /// <summary>
    /// Referenced schemas are treated as equivalent when each key points at its own table's schema,
    /// even if those schema names differ. For example, a key in "dev" referencing "dev" matches a
    /// key in "prod" referencing "prod". If only one side points at its own schema, the schemas are
    /// not equivalent. Otherwise the two referenced schema names are compared case-insensitively.
    /// </summary>
    private static bool AreReferencedSchemasEquivalent(
        DatabaseTable sourceTable,
        DatabaseTable targetTable,
        DatabaseForeignKey source,
        DatabaseForeignKey target)
    {
        var sourceUsesOwnSchema = string.Equals(
            source.ReferencedSchemaName,
            sourceTable.SchemaName,
            StringComparison.OrdinalIgnoreCase);
        var targetUsesOwnSchema = string.Equals(
            target.ReferencedSchemaName,
            targetTable.SchemaName,
            StringComparison.OrdinalIgnoreCase);
        if (sourceUsesOwnSchema || targetUsesOwnSchema)
        {
            return sourceUsesOwnSchema && targetUsesOwnSchema;
        }

        return string.Equals(
            source.ReferencedSchemaName,
            target.ReferencedSchemaName,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Column pairs are compared in list order on Sequence, the local column name and the
    /// referenced column name. A different count or any mismatch at any position returns false.
    /// </summary>
    private static bool HaveSameForeignKeyColumns(
        IReadOnlyList<DatabaseForeignKeyColumn> source,
        IReadOnlyList<DatabaseForeignKeyColumn> target)
    {
        if (source.Count != target.Count)
        {
            return false;
        }

        for (var i = 0; i < source.Count; i++)
        {
            if (source[i].Sequence != target[i].Sequence)
            {
                return false;
            }

            if (!string.Equals(source[i].ColumnName, target[i].ColumnName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(
                    source[i].ReferencedColumnName,
                    target[i].ReferencedColumnName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }
}
