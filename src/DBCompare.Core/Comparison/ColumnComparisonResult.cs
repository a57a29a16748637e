/*
 * Holds the outcome of comparing one column between source and target: one column or both, plus
 * the status and the kinds of difference. Name reads the source column first and falls back to
 * the target.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Das Vergleichsergebnis einer einzelnen Spalte.
/// </summary>
public sealed class ColumnComparisonResult
{
    /// <summary>
    /// Erstellt ein Vergleichsergebnis einer Spalte.
    /// </summary>
    /// <param name="sourceColumn">Die Quellspalte. <c>null</c> bedeutet, dass sie nur im Ziel
    /// vorhanden ist.</param>
    /// <param name="targetColumn">Die Zielspalte. <c>null</c> bedeutet, dass sie nur in der Quelle
    /// vorhanden ist.</param>
    /// <param name="status">Der festgestellte Vergleichszustand.</param>
    /// <param name="differences">Optionale fachliche Unterschiede des Spaltenvergleichs.</param>
    /// <exception cref="ArgumentException">Wird ausgelöst, wenn weder Quell- noch Zielspalte
    /// übergeben wurden.</exception>
    public ColumnComparisonResult(
        DatabaseColumn? sourceColumn,
        DatabaseColumn? targetColumn,
        ComparisonStatus status,
        IEnumerable<ColumnDifferenceKind>? differences = null)
    {
        if (sourceColumn is null && targetColumn is null)
        {
            throw new ArgumentException("Mindestens eine Quell- oder Zielspalte muss vorhanden sein.");
        }

        SourceColumn = sourceColumn;
        TargetColumn = targetColumn;
        Status = status;
        Differences = differences?.Distinct().ToArray() ?? [];
    }

    /// <summary>
    /// Die Quellspalte.
    /// </summary>
    public DatabaseColumn? SourceColumn { get; }

    /// <summary>
    /// Die Zielspalte.
    /// </summary>
    public DatabaseColumn? TargetColumn { get; }

    /// <summary>
    /// Der festgestellte Vergleichszustand.
    /// </summary>
    public ComparisonStatus Status { get; }

    /// <summary>
    /// Die fachlichen Unterschiede des Spaltenvergleichs.
    /// </summary>
    public IReadOnlyList<ColumnDifferenceKind> Differences { get; }

    /// <summary>
    /// Der Name der Spalte, vorrangig aus der Quelle und andernfalls aus dem Ziel.
    /// </summary>
    public string Name => SourceColumn?.Name ?? TargetColumn?.Name ?? string.Empty;
}
