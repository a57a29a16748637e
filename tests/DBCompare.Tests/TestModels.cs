/*
 * Short builders for schema models used by the tests.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Tests;

internal static class TestModels
{
    /// <summary>
    /// Splits the data type off the full column type the same way the definition tests do. The
    /// column is not nullable and has no default or auto-increment unless asked.
    /// </summary>
    public static DatabaseColumn Column(
        string name,
        string columnType,
        int position,
        bool nullable = false,
        string? defaultValue = null,
        bool autoIncrement = false) =>
        new(name, columnType.Split('(')[0], columnType, nullable, defaultValue, autoIncrement, position);

    /// <summary>
    /// Marks the index as primary only when it is named PRIMARY. Columns are numbered from 1 in the
    /// given order and all sort ascending.
    /// </summary>
    public static DatabaseIndex Index(string name, bool unique, params string[] columns) =>
        new(name, unique, name == "PRIMARY", "BTREE", true,
            columns.Select((column, i) =>
                new DatabaseIndexColumn(i + 1, column, null, DatabaseIndexSortDirection.Ascending, null)));

    public static DatabaseIndex PrimaryKey(params string[] columns) => Index("PRIMARY", true, columns);

    /// <summary>
    /// Builds a single-column key in schema "db". Only the delete action can be chosen; the update
    /// action is always Restrict.
    /// </summary>
    public static DatabaseForeignKey ForeignKey(
        string name,
        string column,
        string referencedTable,
        string referencedColumn = "id",
        DatabaseReferentialAction deleteAction = DatabaseReferentialAction.Restrict) =>
        new(name, "db", referencedTable, DatabaseReferentialAction.Restrict, deleteAction,
            [new DatabaseForeignKeyColumn(1, column, referencedColumn)]);

    /// <summary>
    /// Every table gets schema "db", charset utf8mb4 and collation utf8mb4_general_ci. Indexes and
    /// foreign keys may be left null.
    /// </summary>
    public static DatabaseTable Table(
        string name,
        DatabaseColumn[] columns,
        DatabaseIndex[]? indexes = null,
        DatabaseForeignKey[]? foreignKeys = null,
        string engine = "InnoDB") =>
        new("db", name, columns, indexes, engine, "utf8mb4", "utf8mb4_general_ci", foreignKeys);

    public static DatabaseSchema Schema(params DatabaseTable[] tables) => new("db", tables);
}
