/*
 * Holds one column pair of a foreign key: the local column and the referenced column.
 */
namespace DBCompare.Core.Models;

/// <summary>
/// Beschreibt ein Spaltenpaar eines Fremdschlüssels.
/// </summary>
/// <param name="Sequence">Die Position im Fremdschlüssel, beginnend bei 1.</param>
/// <param name="ColumnName">Die lokale Spalte.</param>
/// <param name="ReferencedColumnName">Die referenzierte Spalte.</param>
public sealed record DatabaseForeignKeyColumn(
    int Sequence,
    string ColumnName,
    string ReferencedColumnName);
