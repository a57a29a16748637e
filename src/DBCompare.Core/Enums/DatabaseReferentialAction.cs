/*
 * Action a foreign key takes on referencing rows when the referenced row is updated or deleted.
 */
namespace DBCompare.Core.Enums;

public enum DatabaseReferentialAction
{
    Restrict,
    Cascade,
    SetNull,
    NoAction,
    SetDefault
}
