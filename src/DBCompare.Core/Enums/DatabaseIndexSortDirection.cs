/*
 * Sort direction of an index key part, with Unspecified for parts that state no direction.
 */
namespace DBCompare.Core.Enums;

public enum DatabaseIndexSortDirection
{
    Unspecified,
    Ascending,
    Descending
}
