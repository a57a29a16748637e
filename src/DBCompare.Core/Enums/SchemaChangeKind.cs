/*
 * Kinds of operation a change plan can hold, covering tables, columns, table options, primary
 * keys, indexes and foreign keys.
 */
namespace DBCompare.Core.Enums;

public enum SchemaChangeKind
{
    CreateTable,
    DropTable,
    AddColumn,
    DropColumn,
    AlterColumn,
    AlterTableOptions,
    AddPrimaryKey,
    DropPrimaryKey,
    AlterPrimaryKey,
    CreateIndex,
    DropIndex,
    RecreateIndex,
    AddForeignKey,
    DropForeignKey
}
