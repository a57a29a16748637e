/*
 * Holds the catalog values for one table column as an immutable positional record.
 */
namespace DBCompare.Providers.MySql.Mapping;

/// <summary>
/// Record value equality compares all eleven fields, so two columns are equal only when every field
/// matches.
/// </summary>
internal sealed record MySqlColumnMetadata(
    string SchemaName,
    string TableName,
    string ColumnName,
    string DataType,
    string ColumnType,
    bool IsNullable,
    string? DefaultValue,
    string Extra,
    int OrdinalPosition,
    string? CharacterSetName,
    string? CollationName);
