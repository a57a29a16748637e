/*
 * Holds one column of a foreign key, so a key over several columns yields several records that
 * differ in Sequence.
 */
namespace DBCompare.Providers.MySql.Mapping;

/// <summary>
/// Record equality compares every field, including both update and delete rules.
/// </summary>
internal sealed record MySqlForeignKeyMetadata(
    string SchemaName,
    string TableName,
    string ConstraintName,
    int Sequence,
    string ColumnName,
    string ReferencedSchemaName,
    string ReferencedTableName,
    string ReferencedColumnName,
    string UpdateRule,
    string DeleteRule);
