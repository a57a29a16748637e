/*
 * Holds one table of a schema: its columns, its indexes (the primary key among them, flagged
 * IsPrimary), its foreign keys and its table options.
 */
namespace DBCompare.Core.Models;

/// <summary>
/// Beschreibt eine Tabelle eines Datenbankschemas.
/// </summary>
public sealed class DatabaseTable
{
    /// <summary>
    /// Erstellt eine neue <see cref="DatabaseTable"/>.
    /// </summary>
    /// <param name="schemaName">Der Name des Schemas, zu dem die Tabelle gehört.</param>
    /// <param name="name">Der Name der Tabelle.</param>
    /// <param name="columns">Die Spalten der Tabelle.</param>
    /// <param name="indexes">Die Indizes der Tabelle einschließlich des Primärschlüssels.</param>
    /// <param name="engine">Die Speicher-Engine.</param>
    /// <param name="defaultCharacterSetName">Der Standardzeichensatz.</param>
    /// <param name="defaultCollationName">Die Standardsortierung.</param>
    /// <param name="foreignKeys">Die Fremdschlüssel der Tabelle.</param>
    public DatabaseTable(
        string schemaName,
        string name,
        IEnumerable<DatabaseColumn> columns,
        IEnumerable<DatabaseIndex>? indexes = null,
        string? engine = null,
        string? defaultCharacterSetName = null,
        string? defaultCollationName = null,
        IEnumerable<DatabaseForeignKey>? foreignKeys = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(columns);

        SchemaName = schemaName;
        Name = name;
        Columns = columns.ToArray();
        Indexes = indexes?.ToArray() ?? [];
        Engine = engine;
        DefaultCharacterSetName = defaultCharacterSetName;
        DefaultCollationName = defaultCollationName;
        ForeignKeys = foreignKeys?.ToArray() ?? [];
    }

    /// <summary>
    /// Ruft den Namen des Schemas ab.
    /// </summary>
    public string SchemaName { get; }

    /// <summary>
    /// Ruft den Namen der Tabelle ab.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Ruft die Spalten in ihrer Reihenfolge ab.
    /// </summary>
    public IReadOnlyList<DatabaseColumn> Columns { get; }

    /// <summary>
    /// Ruft alle Indizes einschließlich des Primärschlüssels ab.
    /// </summary>
    public IReadOnlyList<DatabaseIndex> Indexes { get; }

    /// <summary>
    /// Ruft den Primärschlüssel ab, falls vorhanden.
    /// </summary>
    public DatabaseIndex? PrimaryKey => Indexes.FirstOrDefault(index => index.IsPrimary);

    /// <summary>
    /// Ruft die Speicher-Engine ab.
    /// </summary>
    public string? Engine { get; }

    /// <summary>
    /// Ruft den Standardzeichensatz ab.
    /// </summary>
    public string? DefaultCharacterSetName { get; }

    /// <summary>
    /// Ruft die Standardsortierung ab.
    /// </summary>
    public string? DefaultCollationName { get; }

    /// <summary>
    /// Ruft die Fremdschlüssel ab.
    /// </summary>
    public IReadOnlyList<DatabaseForeignKey> ForeignKeys { get; }
}
