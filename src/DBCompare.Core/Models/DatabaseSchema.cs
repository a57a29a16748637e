/*
 * Holds one database schema as read from a server: its name and its tables, with the table and
 * column counts derived from them.
 */
namespace DBCompare.Core.Models;

/// <summary>
/// Beschreibt ein Datenbankschema mit seinen Tabellen.
/// </summary>
public sealed class DatabaseSchema
{
    /// <summary>
    /// Erstellt ein neues <see cref="DatabaseSchema"/>.
    /// </summary>
    /// <param name="name">Der Name des Schemas.</param>
    /// <param name="tables">Die Tabellen des Schemas.</param>
    public DatabaseSchema(string name, IEnumerable<DatabaseTable> tables)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(tables);

        Name = name;
        Tables = tables.ToArray();
    }

    /// <summary>
    /// Ruft den Namen des Schemas ab.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Ruft die Tabellen des Schemas ab.
    /// </summary>
    public IReadOnlyList<DatabaseTable> Tables { get; }

    /// <summary>
    /// Ruft die Anzahl der Tabellen ab.
    /// </summary>
    public int TableCount => Tables.Count;

    /// <summary>
    /// Ruft die Anzahl aller Spalten über alle Tabellen ab.
    /// </summary>
    public int ColumnCount => Tables.Sum(table => table.Columns.Count);
}
