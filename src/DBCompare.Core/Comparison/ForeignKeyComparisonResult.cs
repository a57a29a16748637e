/*
 * Holds the outcome of comparing one foreign key between source and target: one key or both, plus
 * the status and the kinds of difference found. The constructor checks and normalizes its input
 * once. After that the object is read-only, and Name takes the source key's name first, then the
 * target's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Das Vergleichsergebnis eines einzelnen Fremdschlüssels.
/// </summary>
/// <param name="sourceForeignKey">Der Quellfremdschlüssel.</param>
/// <param name="targetForeignKey">Der Zielfremdschlüssel.</param>
/// <param name="status">Der festgestellte Vergleichszustand.</param>
/// <param name="differences">Optionale fachliche Unterschiede oder Einschränkungen des
/// Vergleichs.</param>
public sealed class ForeignKeyComparisonResult
{
    /// <summary>
    /// Erstellt ein Vergleichsergebnis eines Fremdschlüssels.
    /// </summary>
    /// <param name="sourceForeignKey">Der Quellfremdschlüssel. <c>null</c> bedeutet, dass er nur im
    /// Ziel vorhanden ist.</param>
    /// <param name="targetForeignKey">Der Zielfremdschlüssel. <c>null</c> bedeutet, dass er nur in
    /// der Quelle vorhanden ist.</param>
    /// <param name="status">Der festgestellte Vergleichszustand.</param>
    /// <param name="differences">Optionale fachliche Unterschiede oder Einschränkungen.</param>
    /// <exception cref="ArgumentException">Wird ausgelöst, wenn weder Quell- noch Zielschlüssel
    /// übergeben wurden.</exception>
    public ForeignKeyComparisonResult(
        DatabaseForeignKey? sourceForeignKey,
        DatabaseForeignKey? targetForeignKey,
        ComparisonStatus status,
        IEnumerable<ForeignKeyDifferenceKind>? differences = null)
    {
        // A result must refer to at least one key. With both missing there is nothing the result
        // could describe, so the constructor throws before any property is set.
        if (sourceForeignKey is null && targetForeignKey is null)
        {
            throw new ArgumentException("Mindestens ein Fremdschlüssel muss vorhanden sein.");
        }

        // A null source means the key exists only in the target; a null target means it exists
        // only in the source.
        SourceForeignKey = sourceForeignKey;
        TargetForeignKey = targetForeignKey;
        Status = status;
        // Repeated kinds are removed and the rest are copied into an array, so later changes to
        // the passed sequence do not reach Differences. Null gives an empty list, and for example
        // [A, A, B] becomes [A, B].
        Differences = differences?.Distinct().ToArray() ?? [];
    }

    /// <summary>
    /// Der Quellfremdschlüssel.
    /// </summary>
    public DatabaseForeignKey? SourceForeignKey { get; }

    /// <summary>
    /// Der Zielfremdschlüssel.
    /// </summary>
    public DatabaseForeignKey? TargetForeignKey { get; }

    /// <summary>
    /// Der festgestellte Vergleichszustand.
    /// </summary>
    public ComparisonStatus Status { get; }

    /// <summary>
    /// Die fachlichen Unterschiede oder Einschränkungen des Vergleichsergebnisses.
    /// </summary>
    public IReadOnlyList<ForeignKeyDifferenceKind> Differences { get; }

    /// <summary>
    /// Der Name des Fremdschlüssels, vorrangig aus der Quelle und andernfalls aus dem Ziel.
    /// </summary>
    public string Name => SourceForeignKey?.Name ?? TargetForeignKey?.Name ?? string.Empty;
}
