/*
 * The rules and error paths the jobs rest on, grouped by the part that holds them: comparer,
 * operations and planner, selection validator, risk assessor, SQL definitions and schema mapping.
 */
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;
using DBCompare.Providers.MySql.Comparison;
using DBCompare.Providers.MySql.Mapping;
using DBCompare.SqlGeneration.MySql;
using static DBCompare.Tests.TestModels;

namespace DBCompare.Tests;

public sealed class RuleTests
{
    [Fact]
    public void Comparer_MatchesColumnsIgnoringCaseAndPrimaryKeysIgnoringName()
    {
        // The source key is named PRIMARY and the target key pk_other, and the key columns differ
        // only in letter case ("Id" and "id").
        var source = Schema(Table("t", [Column("Id", "int", 1)], [new DatabaseIndex("PRIMARY", true, true, "BTREE", true,
            [new DatabaseIndexColumn(1, "Id", null, DatabaseIndexSortDirection.Ascending, null)])]));
        var target = Schema(Table("t", [Column("id", "int", 1)], [new DatabaseIndex("pk_other", true, true, "BTREE", true,
            [new DatabaseIndexColumn(1, "id", null, DatabaseIndexSortDirection.Ascending, null)])]));

        // Comparing the two schemas is expected to give exactly one table comparison.
        var table = Assert.Single(new DatabaseSchemaComparer().Compare(source, target).Tables);

        // One paired column, rather than an added and a dropped one, shows that "Id" and "id" were
        // matched. Its only listed difference is the name's case.
        Assert.Equal([ColumnDifferenceKind.Name], Assert.Single(table.Columns).Differences);
        // Identical despite the different names, because both indexes are primary keys over the
        // same column.
        Assert.Equal(ComparisonStatus.Identical, Assert.Single(table.Indexes).Status);
    }

    [Fact]
    public void Operation_RejectsContradictoryData()
    {
        var table = Table("t", [Column("id", "int", 1)]);

        // A drop of table t that is also flagged as a dependency step aimed at a different table,
        // u, must be refused.
        Assert.Throws<ArgumentException>(() => new SchemaChangeOperation(
            SchemaChangeKind.DropTable, SchemaChangeRisk.Destructive, "t", null, "d",
            targetTable: table, isDependencyOperation: true, dependencyTargetTableName: "u"));
        // An AddColumn operation carrying an index name must be refused.
        Assert.Throws<ArgumentException>(() => new SchemaChangeOperation(
            SchemaChangeKind.AddColumn, SchemaChangeRisk.NonDestructive, "t", "id", "d",
            sourceColumn: table.Columns[0], indexName: "ix"));
        // An AddColumn operation with no source column must be refused as well.
        Assert.Throws<ArgumentException>(() => new SchemaChangeOperation(
            SchemaChangeKind.AddColumn, SchemaChangeRisk.NonDestructive, "t", "id", "d"));
    }

    [Fact]
    public void Plan_DropsReferencingTableFirstWithoutExtraStepsWhenThereIsNoLoop()
    {
        var target = Schema(
            Table("parent", [Column("id", "int", 1)], [PrimaryKey("id")]),
            Table("child", [Column("id", "int", 1), Column("parent_id", "int", 2)], [PrimaryKey("id")],
                [ForeignKey("fk_child_parent", "parent_id", "parent")]));

        // Comparing an empty source with this target leaves both tables only in the target. The
        // test expects the plan to remove them.
        var plan = new SchemaChangePlanner().CreatePlan(new DatabaseSchemaComparer().Compare(Schema(), target));

        // child goes first because its foreign key fk_child_parent references parent, so parent
        // cannot be dropped while child still exists.
        Assert.Equal(["child", "parent"], plan.Operations.Select(operation => operation.TableName));
        // A single one-way reference forms no loop, so the planner adds no operations beyond the
        // two drops.
        Assert.Equal(0, plan.AutomaticallyRequiredOperationCount);
    }

    [Fact]
    public void Validate_BlamesTheChangeThatBreaksAnExistingKey()
    {
        // With PRIMARY on id only, ix_customer is the only index on customer_id, the column the
        // foreign key uses.
        var orders = Table("orders", [Column("id", "int", 1), Column("customer_id", "int", 2)],
            [PrimaryKey("id"), Index("ix_customer", false, "customer_id")],
            [ForeignKey("fk_orders_customers", "customer_id", "customers")]);
        var target = Schema(Table("customers", [Column("id", "int", 1)], [PrimaryKey("id")]), orders);
        var dropIndex = new SchemaChangeOperation(SchemaChangeKind.DropIndex, SchemaChangeRisk.ReviewRequired,
            "orders", null, "d", targetTable: orders, indexName: "ix_customer", targetIndex: orders.Indexes[1]);

        // Only the selected drop is checked, and exactly one issue is expected.
        var issue = Assert.Single(new SchemaChangeSelectionValidator().Validate(target, [dropIndex]).Issues);

        // The issue points at the operation that causes the break and names the foreign key it
        // breaks.
        Assert.Same(dropIndex, issue.Operation);
        Assert.Contains("fk_orders_customers", issue.Message);

        // This alteration puts customer_ref at position 2 in place of customer_id, the column the
        // same foreign key uses.
        var renameColumn = new SchemaChangeOperation(SchemaChangeKind.AlterColumn, SchemaChangeRisk.ReviewRequired,
            "orders", "customer_ref", "d", sourceTable: orders, targetTable: orders,
            sourceColumn: Column("customer_ref", "int", 2), targetColumn: orders.Columns[1]);

        Assert.Same(renameColumn, Assert.Single(new SchemaChangeSelectionValidator().Validate(target, [renameColumn]).Issues).Operation);
    }

    [Theory]
    [InlineData("bigint", "int", false, false, SchemaChangeRisk.NonDestructive)]
    [InlineData("int", "bigint", false, false, SchemaChangeRisk.ReviewRequired)]
    [InlineData("varchar(10)", "varchar(20)", false, false, SchemaChangeRisk.ReviewRequired)]
    [InlineData("int", "int", false, true, SchemaChangeRisk.ReviewRequired)]
    [InlineData("int", "int", true, false, SchemaChangeRisk.NonDestructive)]
    public void RiskAssessor_RatesNarrowingAndTightening(
        string sourceType, string targetType, bool sourceNullable, bool targetNullable, SchemaChangeRisk expected)
    {
        var source = Column("c", sourceType, 1, sourceNullable);
        var target = Column("c", targetType, 1, targetNullable);
        // The column comparison runs from the existing target column toward the desired source
        // column.
        var comparison = Assert.Single(new DatabaseSchemaComparer()
            .Compare(Schema(Table("t", [source])), Schema(Table("t", [target]))).Tables[0].Columns);

        var assessment = new MySqlColumnChangeRiskAssessor().Assess(comparison);

        // Widening the target (int to bigint, or making it nullable) is rated NonDestructive.
        // Narrowing it (bigint to int, varchar(20) to varchar(10)) or making it NOT NULL is rated
        // ReviewRequired.
        Assert.Equal(expected, assessment.Risk);
        // Reasons are given exactly when the change is rated ReviewRequired.
        Assert.Equal(expected == SchemaChangeRisk.ReviewRequired, assessment.Reasons.Count > 0);
    }

    [Theory]
    [InlineData("int", "42", false, "DEFAULT 42")]
    [InlineData("varchar(5)", "42", false, "DEFAULT '42'")]
    [InlineData("timestamp", "CURRENT_TIMESTAMP", true, "DEFAULT CURRENT_TIMESTAMP")]
    [InlineData("varchar(36)", "uuid()", true, "DEFAULT (uuid())")]
    [InlineData("varchar(5)", "a\\b", false, "DEFAULT 'a\\\\b'")]
    public void ColumnDefinition_FormatsDefaultsByKind(string type, string value, bool expression, string expected)
    {
        // The data type is the text before the first '(', so "varchar(5)" gives "varchar" while
        // the full type is kept.
        var column = new DatabaseColumn("c", type.Split('(')[0], type, false, value, false, 1,
            isDefaultValueExpression: expression);

        // With the position left out, the definition is expected to end with the default clause.
        var definition = new MySqlColumnDefinitionBuilder().Build(column, Table("t", [column]), includePosition: false);

        // Rows show the rules: numbers stay bare on int, text is quoted, known keywords stay bare,
        // other expressions are wrapped in parentheses, and a backslash inside quotes is doubled.
        Assert.EndsWith(expected, definition);
    }

    [Fact]
    public void IndexDefinition_WrapsAnExpressionUnlessItIsOneParenthesisedWhole()
    {
        var builder = new MySqlIndexDefinitionBuilder();
        // Returns the built definition, or null when TryBuild fails. The third out value is
        // discarded.
        string? Build(string expression) => builder.TryBuild(new DatabaseIndex("ix", false, false, "BTREE", true,
            [new DatabaseIndexColumn(1, null, expression, DatabaseIndexSortDirection.Ascending, null)]), out var definition, out _)
            ? definition : null;

        // "(a) * (b)" starts and ends with parentheses that close separate groups, so it is
        // wrapped once more.
        Assert.Equal("INDEX `ix` USING BTREE (((a) * (b)) ASC) VISIBLE", Build("(a) * (b)"));
        // "(lower(email))" is one parenthesised whole, so it is used without an extra pair.
        Assert.Equal("INDEX `ix` USING BTREE ((lower(email)) ASC) VISIBLE", Build("(lower(email))"));
    }

    [Fact]
    public void Mapper_ReadsExtraFlagsAndRejectsUnknownRules()
    {
        MySqlColumnMetadata[] columns =
        [
            new("db", "t", "id", "int", "int", false, null, "auto_increment", 1, null, null),
            new("db", "t", "at", "timestamp", "timestamp", false, "CURRENT_TIMESTAMP",
                "DEFAULT_GENERATED on update CURRENT_TIMESTAMP", 2, null, null)
        ];
        MySqlIndexMetadata[] indexes = [new("db", "t", "PRIMARY", true, 1, "id", null, "A", null, "BTREE", true)];

        // The PRIMARY index row must become the table's primary key.
        var table = Assert.Single(MySqlSchemaMapper.CreateSchema("db", columns, indexes).Tables);

        Assert.True(table.Columns[0].IsAutoIncrement);
        // DEFAULT_GENERATED marks the default as an expression, and the "on update" part becomes
        // the OnUpdateExpression.
        Assert.True(table.Columns[1].IsDefaultValueExpression);
        Assert.Equal("CURRENT_TIMESTAMP", table.Columns[1].OnUpdateExpression);
        Assert.Equal("PRIMARY", table.PrimaryKey?.Name);
        // "EXPLODE" is not a known referential rule, so mapping a foreign key that uses it must
        // throw.
        Assert.Throws<InvalidOperationException>(() => MySqlSchemaMapper.CreateSchema("db", columns, foreignKeyMetadata:
            [new MySqlForeignKeyMetadata("db", "t", "fk", 1, "id", "db", "t", "id", "CASCADE", "EXPLODE")]));
    }
}
