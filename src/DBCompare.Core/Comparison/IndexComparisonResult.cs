/*
 * Holds the outcome of comparing one index between source and target: one index or both, plus the
 * status and the kinds of difference. The constructor checks and normalizes the input once, and
 * every property is read-only after that. Name and IsPrimary read the source index first and fall
 * back to the target. HasDifferences depends on Status alone, not on the Differences list, so an
 * Identical status reports no difference even if kinds were passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Das Vergleichsergebnis eines einzelnen Indexes.
/// </summary>
/// <param name="sourceIndex">Der Quellindex. <c>null</c> bedeutet, dass er nur im Ziel vorhanden
/// ist.</param>
/// <param name="targetIndex">Der Zielindex. <c>null</c> bedeutet, dass er nur in der Quelle
/// vorhanden ist.</param>
/// <param name="status">Der festgestellte Vergleichszustand.</param>
/// <param name="differences">Optionale fachliche Unterschiede des Indexvergleichs.</param>
public sealed class IndexComparisonResult
{
    /// <summary>
    /// Erstellt ein Vergleichsergebnis eines Indexes.
    /// </summary>
    /// <param name="sourceIndex">Der Quellindex. <c>null</c> bedeutet, dass er nur im Ziel
    /// vorhanden ist.</param>
    /// <param name="targetIndex">Der Zielindex. <c>null</c> bedeutet, dass er nur in der Quelle
    /// vorhanden ist.</param>
    /// <param name="status">Der festgestellte Vergleichszustand.</param>
    /// <param name="differences">Optionale fachliche Unterschiede des Indexvergleichs.</param>
    /// <exception cref="ArgumentException">Wird ausgelöst, wenn weder Quell- noch Zielindex
    /// übergeben wurden.</exception>
    public IndexComparisonResult(
        DatabaseIndex? sourceIndex,
        DatabaseIndex? targetIndex,
        ComparisonStatus status,
        IEnumerable<IndexDifferenceKind>? differences = null)
    {
        // At least one side must be present. When both are null, Name would have nothing to fall
        // back on and IsPrimary could only be false, so the constructor throws instead.
        if (sourceIndex is null && targetIndex is null)
        {
            throw new ArgumentException("Mindestens ein Quell- oder Zielindex muss vorhanden sein.");
        }

        // A null side means the index was found only on the other side.
        SourceIndex = sourceIndex;
        TargetIndex = targetIndex;
        Status = status;
        // Repeated kinds are removed and the rest are copied into an array, so changes to the
        // caller's sequence do not show up in Differences. A null argument yields an empty list;
        // for example [A, B, A] becomes [A, B].
        Differences = differences?.Distinct().ToArray() ?? [];
    }

    /// <summary>
    /// Der Quellindex.
    /// </summary>
    public DatabaseIndex? SourceIndex { get; }

    /// <summary>
    /// Der Zielindex.
    /// </summary>
    public DatabaseIndex? TargetIndex { get; }

    /// <summary>
    /// Der festgestellte Vergleichszustand.
    /// </summary>
    public ComparisonStatus Status { get; }

    /// <summary>
    /// Die fachlichen Unterschiede des Indexvergleichs.
    /// </summary>
    public IReadOnlyList<IndexDifferenceKind> Differences { get; }

    /// <summary>
    /// Der Name des Indexes, vorrangig aus der Quelle und andernfalls aus dem Ziel.
    /// </summary>
    public string Name => SourceIndex?.Name ?? TargetIndex?.Name ?? string.Empty;

    /// <summary>
    /// Gibt an, ob der Index ein Primärschlüsselindex ist.
    /// </summary>
    public bool IsPrimary => SourceIndex?.IsPrimary ?? TargetIndex?.IsPrimary ?? false;

    /// <summary>
    /// Gibt an, ob mindestens ein Unterschied festgestellt wurde.
    /// </summary>
    public bool HasDifferences => Status != ComparisonStatus.Identical;
}
