/*
 * Holds one table's comparison: the table as it exists on each side, its status, and child results
 * for columns, indexes, foreign keys and table-option differences. The constructor turns missing
 * optional collections into empty arrays and gives each collection a fixed order. The counts are
 * derived from those arrays when they are read.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

public sealed class TableComparisonResult
{
    public TableComparisonResult(
        DatabaseTable? sourceTable,
        DatabaseTable? targetTable,
        ComparisonStatus status,
        IEnumerable<ColumnComparisonResult> columns,
        IEnumerable<IndexComparisonResult>? indexes = null,
        IEnumerable<TableDifferenceKind>? differences = null,
        IEnumerable<ForeignKeyComparisonResult>? foreignKeys = null)
    {
        // At least one side must exist, so a valid result never has both tables null.
        if (sourceTable is null && targetTable is null)
        {
            throw new ArgumentException(
                "Mindestens eine Quell- oder Zieltabelle muss vorhanden sein.");
        }

        ArgumentNullException.ThrowIfNull(columns);

        SourceTable = sourceTable;
        TargetTable = targetTable;
        Status = status;
        // Uses the source position and falls back to the target position for target-only columns;
        // int.MaxValue puts columns with neither position last. Ties are ordered by name. Example:
        // a source column at position 3 sorts after a target-only column at position 2.
        Columns = columns
            .OrderBy(column => column.SourceColumn?.OrdinalPosition ??
                               column.TargetColumn?.OrdinalPosition ??
                               int.MaxValue)
            .ThenBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // OrderByDescending on a bool puts the primary index first, then orders by name ignoring
        // case, with an ordinal tie-break.
        Indexes = (indexes ?? Array.Empty<IndexComparisonResult>())
            .OrderByDescending(index => index.IsPrimary)
            .ThenBy(index => index.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(index => index.Name, StringComparer.Ordinal)
            .ToArray();
        // Duplicates are removed, so [Engine, Engine, DefaultCollation] is stored as two entries
        // and DifferentTablePropertyCount returns 2.
        Differences = (differences?.Distinct().ToArray()) ??
                      Array.Empty<TableDifferenceKind>();
        ForeignKeys = (foreignKeys ?? Array.Empty<ForeignKeyComparisonResult>())
            .OrderBy(foreignKey => foreignKey.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(foreignKey => foreignKey.Name, StringComparer.Ordinal)
            .ToArray();
    }

    public DatabaseTable? SourceTable { get; }

    public DatabaseTable? TargetTable { get; }

    /// <summary>
    /// Takes the source spelling when both sides exist.
    /// </summary>
    public string Name => SourceTable?.Name ?? TargetTable?.Name ?? string.Empty;

    public ComparisonStatus Status { get; }

    public IReadOnlyList<ColumnComparisonResult> Columns { get; }

    public int DifferentColumnCount => Columns.Count(column =>
        column.Status != ComparisonStatus.Identical);

    public IReadOnlyList<IndexComparisonResult> Indexes { get; }

    public int DifferentIndexCount => Indexes.Count(index =>
        index.Status != ComparisonStatus.Identical);

    public IReadOnlyList<TableDifferenceKind> Differences { get; }

    public int DifferentTablePropertyCount => Differences.Count;

    public bool HasTablePropertyDifferences => Differences.Count > 0;

    public IReadOnlyList<ForeignKeyComparisonResult> ForeignKeys { get; }

    public int DifferentForeignKeyCount => ForeignKeys.Count(foreignKey =>
        foreignKey.Status != ComparisonStatus.Identical);
}
