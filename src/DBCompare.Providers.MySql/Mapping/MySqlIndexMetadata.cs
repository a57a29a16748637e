/*
 * Holds one column entry of an index, with Sequence ordering the entries within it.
 */
namespace DBCompare.Providers.MySql.Mapping;

/// <summary>
/// PrefixLength is nullable, so a missing prefix never compares equal to zero under record
/// equality.
/// </summary>
internal sealed record MySqlIndexMetadata(
    string SchemaName,
    string TableName,
    string IndexName,
    bool IsUnique,
    int Sequence,
    string? ColumnName,
    string? Expression,
    string? Collation,
    int? PrefixLength,
    string IndexType,
    bool IsVisible);
