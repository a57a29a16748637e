/*
 * Names each column attribute that a comparison can report as different between source and target.
 */
namespace DBCompare.Core.Enums;

public enum ColumnDifferenceKind
{
    Name,
    DataType,
    ColumnType,
    Nullable,
    DefaultValue,
    AutoIncrement,
    OrdinalPosition,
    CharacterSet,
    Collation,
    DefaultValueExpression,
    OnUpdateExpression
}
