/*
 * One test a job of the libraries, through the classes joined as the program joins them: compare,
 * plan (with the MySQL risk assessor), validate a selection and generate the script (with the
 * English texts).
 */
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Providers.MySql.Comparison;
using DBCompare.SqlGeneration.MySql;
using static DBCompare.Tests.TestModels;

namespace DBCompare.Tests;

/// <summary>
/// The schemas are built in memory from the TestModels helpers, so these tests need no server.
/// </summary>
public sealed class CoreJobTests
{
    private static readonly DatabaseSchemaComparer Comparer = new();
    private static readonly SchemaChangePlanner Planner = new(new MySqlColumnChangeRiskAssessor());

    /// <summary>
    /// Compares the two schemas and plans the changes that bring the target in line with the
    /// source.
    /// </summary>
    private static SchemaChangePlan Plan(Core.Models.DatabaseSchema source, Core.Models.DatabaseSchema target) =>
        Planner.CreatePlan(Comparer.Compare(source, target));

    [Fact]
    public void Compare_ClassifiesTablesAndTheirParts()
    {
        // Source against target: customers.name is varchar(50) against varchar(80), email exists
        // only here and phone only in the target, ix_name lacks phone, and the foreign key of
        // orders deletes with Cascade.
        var source = Schema(
            Table("customers",
                [Column("id", "int", 1), Column("name", "varchar(50)", 2), Column("email", "varchar(100)", 3)],
                [PrimaryKey("id"), Index("ix_name", false, "name")]),
            Table("orders", [Column("id", "int", 1), Column("customer_id", "int", 2)], [PrimaryKey("id")],
                [ForeignKey("fk_orders_customers", "customer_id", "customers", deleteAction: DatabaseReferentialAction.Cascade)]),
            Table("settings", [Column("id", "int", 1)]),
            Table("source_only", [Column("id", "int", 1)]));
        // Only the target's customers table names an engine (MyISAM), which gives the table-level
        // Engine difference.
        var target = Schema(
            Table("customers",
                [Column("id", "int", 1), Column("name", "varchar(80)", 2), Column("phone", "varchar(20)", 3)],
                [PrimaryKey("id"), Index("ix_name", false, "name", "phone")], engine: "MyISAM"),
            Table("orders", [Column("id", "int", 1), Column("customer_id", "int", 2)], [PrimaryKey("id")],
                [ForeignKey("fk_orders_customers", "customer_id", "customers")]),
            Table("settings", [Column("id", "int", 1)]),
            Table("target_only", [Column("id", "int", 1)]));

        var result = Comparer.Compare(source, target);

        Assert.Equal(
            ["customers:Different", "orders:Different", "settings:Identical", "source_only:SourceOnly", "target_only:TargetOnly"],
            result.Tables.Select(table => $"{table.Name}:{table.Status}"));
        // The tables are expected in name order, so customers comes first.
        var customers = result.Tables[0];
        Assert.Equal(
            ["id:Identical", "name:Different", "email:SourceOnly", "phone:TargetOnly"],
            customers.Columns.Select(column => $"{column.Name}:{column.Status}"));
        // Only the type of name differs: varchar(50) against varchar(80).
        Assert.Equal([ColumnDifferenceKind.ColumnType], customers.Columns[1].Differences);
        Assert.Equal(["PRIMARY:Identical", "ix_name:Different"], customers.Indexes.Select(index => $"{index.Name}:{index.Status}"));
        // ix_name covers (name) on the source side and (name, phone) on the target, so only its
        // key parts differ.
        Assert.Equal([IndexDifferenceKind.KeyParts], customers.Indexes[1].Differences);
        Assert.Equal([TableDifferenceKind.Engine], customers.Differences);
        var foreignKey = Assert.Single(result.Tables[1].ForeignKeys);
        Assert.Equal(ComparisonStatus.Different, foreignKey.Status);
        // Only the delete action differs; the rest of the key matches.
        Assert.Equal([ForeignKeyDifferenceKind.DeleteAction], foreignKey.Differences);
    }

    [Fact]
    public void Plan_RatesStepsAndDropsKeysBetweenDroppedTables()
    {
        // The source widens id from int to bigint and adds the nullable note; a and b exist only
        // in the target and reference each other.
        var source = Schema(
            Table("customers", [Column("id", "bigint", 1), Column("note", "varchar(20)", 2, nullable: true)]));
        var target = Schema(
            Table("customers", [Column("id", "int", 1)]),
            Table("a", [Column("id", "int", 1), Column("b_id", "int", 2)], [PrimaryKey("id")],
                [ForeignKey("fk_a_b", "b_id", "b")]),
            Table("b", [Column("id", "int", 1), Column("a_id", "int", 2)], [PrimaryKey("id")],
                [ForeignKey("fk_b_a", "a_id", "a")]));

        var plan = Plan(source, target);

        // Expected order: the two foreign key drops first, then the added and changed columns,
        // then the table drops; the widening to bigint counts as NonDestructive, the drops of a
        // and b as Destructive.
        Assert.Equal(
            ["DropForeignKey a:ReviewRequired", "DropForeignKey b:ReviewRequired", "AddColumn customers:NonDestructive",
             "AlterColumn customers:NonDestructive", "DropTable a:Destructive", "DropTable b:Destructive"],
            plan.Operations.Select(operation => $"{operation.Kind} {operation.TableName}:{operation.Risk}"));
        // Only the two foreign key drops are counted as automatically required.
        Assert.Equal(2, plan.AutomaticallyRequiredOperationCount);
        Assert.All(plan.Operations.Take(2), operation => Assert.True(operation.IsDependencyOperation));
        // The first step removes a's key to b, so its dependency target is b.
        Assert.Equal("b", plan.Operations[0].DependencyTargetTableName);
    }

    [Fact]
    public void Validate_ReportsKeysWithoutTheirTables()
    {
        var target = Schema(
            Table("customers", [Column("id", "int", 1)], [PrimaryKey("id")]),
            Table("orders", [Column("id", "int", 1), Column("customer_id", "int", 2)],
                [PrimaryKey("id"), Index("ix_customer", false, "customer_id")],
                [ForeignKey("fk_orders_customers", "customer_id", "customers")]));
        // The source reuses the target's orders table unchanged and adds invoices, which
        // references orders; customers exists only in the target and so gets a DropTable step.
        var source = Schema(
            target.Tables[1],
            Table("invoices", [Column("id", "int", 1), Column("order_id", "int", 2)],
                [PrimaryKey("id"), Index("ix_order", false, "order_id")],
                [ForeignKey("fk_invoices_orders", "order_id", "orders")]));
        var plan = Plan(source, target);
        var validator = new SchemaChangeSelectionValidator();

        // The selection adds the foreign key of invoices without creating invoices, and drops
        // customers while orders still references it; both are reported.
        var result = validator.Validate(
            target,
            plan.Operations.Where(operation => operation.Kind is SchemaChangeKind.DropTable or SchemaChangeKind.AddForeignKey));

        Assert.False(result.IsValid);
        Assert.Equal(
            ["invoices [Fremdschlüssel: fk_invoices_orders]", "customers"],
            result.Issues.Select(issue => issue.ObjectName));
        // Leaving out the table drops, and so selecting the creation of invoices, makes the
        // selection valid.
        Assert.True(validator.Validate(target, plan.Operations.Where(operation => operation.Kind != SchemaChangeKind.DropTable)).IsValid);
    }

    [Fact]
    public void Generate_WritesStatementsInPlanOrderAndListsBlockedSteps()
    {
        // broken has an auto-increment column without a key, which MySQL does not allow; its step
        // is the single blocked one.
        var source = Schema(
            Table("customers", [Column("id", "int", 1, autoIncrement: true), Column("name", "varchar(50)", 2)], [PrimaryKey("id")]),
            Table("broken", [Column("id", "int", 1, autoIncrement: true)]),
            Table("notes", [Column("text", "varchar(20)", 1, nullable: true, defaultValue: "O'Brien")]));
        var target = Schema(Table("customers", [Column("name", "varchar(50)", 1)]));
        var plan = Plan(source, target);

        var result = new MySqlSchemaChangeSqlGenerator(new EnglishSqlGenerationScriptTextProvider())
            .Generate("db", plan.Operations);

        // Three statements: the creation of notes, the added id column with its primary key, and
        // the change to name; broken adds none.
        Assert.Equal(3, result.StatementCount);
        var issue = Assert.Single(result.Issues);
        Assert.True(issue.IsBlocking);
        Assert.Equal("broken", issue.Operation.TableName);
        Assert.Contains("BLOCKED: ", result.Script);
        var notes = result.Script.IndexOf("CREATE TABLE `db`.`notes`", StringComparison.Ordinal);
        var customers = result.Script.IndexOf(
            "ALTER TABLE `db`.`customers`" + Environment.NewLine +
            "    ADD COLUMN `id` int NOT NULL AUTO_INCREMENT FIRST," + Environment.NewLine +
            "    ADD PRIMARY KEY USING BTREE (`id` ASC);",
            StringComparison.Ordinal);
        // A range from 0 to the position of the customers change checks both that notes is found
        // and that it comes first.
        Assert.InRange(notes, 0, customers);
        Assert.True(customers < result.Script.IndexOf("MODIFY COLUMN `name`", StringComparison.Ordinal));
        // The single quote in the default is doubled inside the literal.
        Assert.Contains("`text` varchar(20) NULL DEFAULT 'O''Brien'", result.Script);
    }
}
