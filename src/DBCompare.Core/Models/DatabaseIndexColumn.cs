/*
 * Holds one key part of an index: a column (optionally with a prefix length) or an expression,
 * with its sort direction.
 */
using DBCompare.Core.Enums;

namespace DBCompare.Core.Models;

/// <summary>
/// Beschreibt einen Schlüsselteil eines Indexes.
/// </summary>
/// <param name="Sequence">Die Position im Index, beginnend bei 1.</param>
/// <param name="ColumnName">Der Spaltenname, <c>null</c> bei einem Ausdruck.</param>
/// <param name="Expression">Der Ausdruck eines funktionalen Schlüsselteils.</param>
/// <param name="SortDirection">Die Sortierrichtung.</param>
/// <param name="PrefixLength">Die Präfixlänge, falls nur ein Präfix indiziert wird.</param>
public sealed record DatabaseIndexColumn(
    int Sequence,
    string? ColumnName,
    string? Expression,
    DatabaseIndexSortDirection SortDirection,
    int? PrefixLength);
