/*
 * Foreign key attributes that can differ: the referenced schema or table, the columns, and the
 * update or delete action.
 */
namespace DBCompare.Core.Enums;

public enum ForeignKeyDifferenceKind
{
    ReferencedSchema,
    ReferencedTable,
    Columns,
    UpdateAction,
    DeleteAction
}
