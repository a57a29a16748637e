/*
 * Table-level options that can differ: the engine, the default character set and the default
 * collation.
 */
namespace DBCompare.Core.Enums;

public enum TableDifferenceKind
{
    Engine,
    DefaultCharacterSet,
    DefaultCollation
}
