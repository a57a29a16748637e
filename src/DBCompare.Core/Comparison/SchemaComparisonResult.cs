/*
 * Holds the outcome of comparing two named schemas as a list of per-table results, sorted once in
 * the constructor. Every summary count is derived on demand by walking Tables and adding up the
 * per-table counts. Nothing is cached, so each property read walks the whole list again.
 */
using DBCompare.Core.Enums;

namespace DBCompare.Core.Comparison;

public sealed class SchemaComparisonResult
{
    public SchemaComparisonResult(
        string sourceSchemaName,
        string targetSchemaName,
        IEnumerable<TableComparisonResult> tables)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSchemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetSchemaName);
        ArgumentNullException.ThrowIfNull(tables);

        SourceSchemaName = sourceSchemaName;
        TargetSchemaName = targetSchemaName;
        // Sorts by name ignoring case, then breaks ties with an ordinal comparison, so "USERS" and
        // "users" always come out in the same order ('U' sorts before 'u').
        Tables = tables
            .OrderBy(table => table.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(table => table.Name, StringComparer.Ordinal)
            .ToArray();
    }

    public string SourceSchemaName { get; }

    public string TargetSchemaName { get; }

    public IReadOnlyList<TableComparisonResult> Tables { get; }

    public int TableCount => Tables.Count;

    public int IdenticalTableCount => CountTables(ComparisonStatus.Identical);

    public int DifferentTableCount => CountTables(ComparisonStatus.Different);

    public int SourceOnlyTableCount => CountTables(ComparisonStatus.SourceOnly);

    public int TargetOnlyTableCount => CountTables(ComparisonStatus.TargetOnly);

    /// <summary>
    /// Counts every column that is not Identical, so source-only and target-only columns are
    /// included.
    /// </summary>
    public int DifferentColumnCount => Tables.Sum(table => table.DifferentColumnCount);

    /// <summary>
    /// Looks only at each table's Status; the column, index and foreign key counts are not
    /// consulted.
    /// </summary>
    public bool HasDifferences => Tables.Any(table => table.Status != ComparisonStatus.Identical);

    /// <summary>
    /// Counts every index that is not Identical, so it includes the indexes counted by
    /// SourceOnlyIndexCount and TargetOnlyIndexCount.
    /// </summary>
    public int DifferentIndexCount =>
        Tables.Sum(table => table.DifferentIndexCount);

    public int SourceOnlyIndexCount =>
        CountIndexes(ComparisonStatus.SourceOnly);

    public int TargetOnlyIndexCount =>
        CountIndexes(ComparisonStatus.TargetOnly);

    public int DifferentTablePropertyCount =>
        Tables.Sum(table => table.DifferentTablePropertyCount);

    public int DifferentForeignKeyCount =>
        Tables.Sum(table => table.DifferentForeignKeyCount);

    public int SourceOnlyForeignKeyCount =>
        Tables.Sum(table =>
            table.ForeignKeys.Count(foreignKey =>
                foreignKey.Status == ComparisonStatus.SourceOnly));

    public int TargetOnlyForeignKeyCount =>
        Tables.Sum(table =>
            table.ForeignKeys.Count(foreignKey =>
                foreignKey.Status == ComparisonStatus.TargetOnly));

    private int CountTables(ComparisonStatus status)
    {
        return Tables.Count(table => table.Status == status);
    }

    private int CountIndexes(ComparisonStatus status)
    {
        return Tables.Sum(table =>
            table.Indexes.Count(index => index.Status == status));
    }
}
