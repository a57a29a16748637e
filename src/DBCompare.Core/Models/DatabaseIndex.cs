/*
 * Holds one index of a table, the primary key included (flagged IsPrimary), with its key parts in
 * sequence order.
 */
namespace DBCompare.Core.Models;

/// <summary>
/// Beschreibt einen Index oder den Primärschlüssel einer Tabelle.
/// </summary>
public sealed class DatabaseIndex
{
    /// <summary>
    /// Erstellt einen neuen <see cref="DatabaseIndex"/>.
    /// </summary>
    /// <param name="name">Der Indexname.</param>
    /// <param name="isUnique">Gibt an, ob der Index eindeutig ist.</param>
    /// <param name="isPrimary">Gibt an, ob der Index der Primärschlüssel ist.</param>
    /// <param name="indexType">Der Indextyp, z. B. <c>BTREE</c>.</param>
    /// <param name="isVisible">Gibt an, ob der Index sichtbar ist.</param>
    /// <param name="columns">Die Schlüsselteile des Indexes.</param>
    public DatabaseIndex(
        string name,
        bool isUnique,
        bool isPrimary,
        string indexType,
        bool isVisible,
        IEnumerable<DatabaseIndexColumn> columns)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(columns);

        Name = name;
        IsUnique = isUnique;
        IsPrimary = isPrimary;
        IndexType = indexType;
        IsVisible = isVisible;
        Columns = columns.ToArray();
    }

    /// <summary>Ruft den Indexnamen ab.</summary>
    public string Name { get; }

    /// <summary>Ruft ab, ob der Index eindeutig ist.</summary>
    public bool IsUnique { get; }

    /// <summary>Ruft ab, ob der Index der Primärschlüssel ist.</summary>
    public bool IsPrimary { get; }

    /// <summary>Ruft den Indextyp ab.</summary>
    public string IndexType { get; }

    /// <summary>Ruft ab, ob der Index sichtbar ist.</summary>
    public bool IsVisible { get; }

    /// <summary>Ruft die Schlüsselteile in ihrer Reihenfolge ab.</summary>
    public IReadOnlyList<DatabaseIndexColumn> Columns { get; }
}
