/*
 * The provider's jobs against the test server: test a connection, list databases, read a schema,
 * and the whole round from reading two databases to running the generated script on the target.
 */
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Providers.Abstractions.Exceptions;
using DBCompare.Providers.MySql.Comparison;
using DBCompare.Providers.MySql.Services;
using DBCompare.SqlGeneration.MySql;

namespace DBCompare.Tests;

/// <summary>
/// InitializeAsync does nothing, since each test creates the databases it needs.
/// </summary>
public sealed class MySqlProviderTests : IAsyncLifetime
{
    /// <summary>
    /// The schema covers what the reader must handle: auto increment, literal and expression
    /// defaults, ON UPDATE, composite, prefix and descending key parts, a cascading foreign key,
    /// and a view that must not come back as a table.
    /// </summary>
    private const string CustomersSql =
        "CREATE TABLE customers (" +
        " id INT NOT NULL AUTO_INCREMENT PRIMARY KEY," +
        " name VARCHAR(100) NOT NULL DEFAULT 'n/a'," +
        " email VARCHAR(100) NULL," +
        " score DECIMAL(10,2) NOT NULL DEFAULT 0.00," +
        " created_at TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
        " KEY ix_name_email (name, email)," +
        " KEY ix_email_prefix (email(20))" +
        ") ENGINE=InnoDB;" +
        "CREATE TABLE orders (" +
        " id INT NOT NULL PRIMARY KEY," +
        " customer_id INT NOT NULL," +
        " amount DECIMAL(10,2) NULL," +
        " KEY ix_customer_amount (customer_id, amount DESC)," +
        " CONSTRAINT fk_orders_customers FOREIGN KEY (customer_id) REFERENCES customers (id) ON DELETE CASCADE" +
        ") ENGINE=InnoDB;" +
        "CREATE VIEW customer_names AS SELECT name FROM customers;";

    private readonly TestServer _server = new();
    private readonly MySqlConnectionFactory _factory = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    [Fact]
    public async Task TestConnection_ReportsVersionOrTheServersRefusal()
    {
        var tester = new MySqlConnectionTester(_factory);

        var success = await tester.TestConnectionAsync(TestServer.Settings());
        // A refused login comes back as a result, not an exception; its message carries the
        // server's text "Access denied".
        var refused = await tester.TestConnectionAsync(TestServer.Settings(password: "wrong"));

        Assert.True(success.IsSuccessful);
        Assert.False(string.IsNullOrWhiteSpace(success.ServerVersion));
        Assert.False(refused.IsSuccessful);
        Assert.Contains("Access denied", refused.Message);
    }

    [Fact]
    public async Task ListDatabases_ShowsUserDatabasesWithoutSystemSchemas()
    {
        // Databases created without any SQL still appear in the list.
        var first = await _server.CreateDatabaseAsync();
        var second = await _server.CreateDatabaseAsync();

        var names = await new MySqlDatabaseCatalogReader(_factory).GetDatabaseNamesAsync(TestServer.Settings());

        Assert.Contains(first, names);
        Assert.Contains(second, names);
        Assert.DoesNotContain("mysql", names);
        Assert.DoesNotContain("information_schema", names);
    }

    [Fact]
    public async Task ReadSchema_ReadsTablesColumnsIndexesAndForeignKeys()
    {
        var database = await _server.CreateDatabaseAsync(CustomersSql);

        var schema = await new MySqlDatabaseSchemaReader(_factory).ReadSchemaAsync(TestServer.Settings(database));

        // The names are sorted before comparison, and the customer_names view is not among the
        // tables.
        Assert.Equal(["customers", "orders"], schema.Tables.Select(table => table.Name).Order());
        var customers = schema.Tables.Single(table => table.Name == "customers");
        Assert.Equal("InnoDB", customers.Engine);
        // CustomersSql sets no character set, so this value comes from the server's default.
        Assert.Equal("utf8mb4", customers.DefaultCharacterSetName);
        Assert.Equal(["id", "name", "email", "score", "created_at"], customers.Columns.Select(column => column.Name));
        Assert.True(customers.Columns[0].IsAutoIncrement);
        // The literal default comes back without quotes and is not flagged as an expression.
        Assert.Equal("n/a", customers.Columns[1].DefaultValue);
        Assert.False(customers.Columns[1].IsDefaultValueExpression);
        // A nullable column with no default reads as a null default.
        Assert.Null(customers.Columns[2].DefaultValue);
        Assert.True(customers.Columns[2].IsNullable);
        Assert.Equal("0.00", customers.Columns[3].DefaultValue);
        // CURRENT_TIMESTAMP is flagged as an expression; the ON UPDATE text is matched ignoring
        // case.
        Assert.True(customers.Columns[4].IsDefaultValueExpression);
        Assert.Contains("current_timestamp", customers.Columns[4].OnUpdateExpression, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(["id"], customers.PrimaryKey!.Columns.Select(column => column.ColumnName));
        var composite = customers.Indexes.Single(index => index.Name == "ix_name_email");
        Assert.Equal(["name", "email"], composite.Columns.Select(column => column.ColumnName));
        // email(20) in ix_email_prefix gives a prefix length of 20.
        Assert.Equal(20, customers.Indexes.Single(index => index.Name == "ix_email_prefix").Columns[0].PrefixLength);
        var orders = schema.Tables.Single(table => table.Name == "orders");
        Assert.Equal(
            DatabaseIndexSortDirection.Descending,
            orders.Indexes.Single(index => index.Name == "ix_customer_amount").Columns[1].SortDirection);
        var foreignKey = Assert.Single(orders.ForeignKeys);
        Assert.Equal("customers", foreignKey.ReferencedTableName);
        Assert.Equal(DatabaseReferentialAction.Cascade, foreignKey.DeleteAction);
        Assert.Equal("id", foreignKey.Columns[0].ReferencedColumnName);
    }

    [Fact]
    public async Task ReadSchema_OfAMissingDatabase_IsADatabaseOperationException()
    {
        // A database that does not exist gives DatabaseOperationException, and its message names
        // the database.
        var exception = await Assert.ThrowsAsync<DatabaseOperationException>(() =>
            new MySqlDatabaseSchemaReader(_factory).ReadSchemaAsync(TestServer.Settings("dbc_missing")));

        Assert.Contains("dbc_missing", exception.Message);
    }

    [Fact]
    public async Task WholeRound_MakesTheTargetCompareIdenticalWithTheSource()
    {
        var source = await _server.CreateDatabaseAsync(CustomersSql);
        // The target has a shorter name, extra legacy and email_old columns, ix_name_email on a
        // different column and MyISAM, plus old_parent and old_log referencing each other in a
        // cycle.
        var target = await _server.CreateDatabaseAsync(
            "CREATE TABLE customers (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL," +
            " legacy INT NULL, KEY ix_name_email (email_old), email_old INT) ENGINE=MyISAM;" +
            "CREATE TABLE old_parent (id INT NOT NULL PRIMARY KEY, log_id INT);" +
            "CREATE TABLE old_log (id INT NOT NULL PRIMARY KEY, parent_id INT," +
            " CONSTRAINT fk_log_parent FOREIGN KEY (parent_id) REFERENCES old_parent (id));" +
            "ALTER TABLE old_parent ADD CONSTRAINT fk_parent_log FOREIGN KEY (log_id) REFERENCES old_log (id);");
        var reader = new MySqlDatabaseSchemaReader(_factory);
        var comparer = new DatabaseSchemaComparer();
        var sourceSchema = await reader.ReadSchemaAsync(TestServer.Settings(source));
        var targetSchema = await reader.ReadSchemaAsync(TestServer.Settings(target));

        var plan = new SchemaChangePlanner(new MySqlColumnChangeRiskAssessor())
            .CreatePlan(comparer.Compare(sourceSchema, targetSchema));
        // The two foreign keys of the old_parent and old_log cycle are the automatically required
        // steps.
        Assert.Equal(2, plan.AutomaticallyRequiredOperationCount);
        // The whole plan is selected, so the validator must accept every step together.
        Assert.True(new SchemaChangeSelectionValidator().Validate(targetSchema, plan.Operations).IsValid);
        var script = new MySqlSchemaChangeSqlGenerator(new EnglishSqlGenerationScriptTextProvider())
            .Generate(target, plan.Operations);
        Assert.Empty(script.Issues);
        // Runs the generated script on the target database.
        await TestServer.ExecuteAsync(target, script.Script);

        // The target is read again after the script and compared with the source schema read
        // earlier.
        var after = comparer.Compare(sourceSchema, await reader.ReadSchemaAsync(TestServer.Settings(target)));
        // old_parent and old_log are gone and orders now exists; the view is not listed among the
        // tables.
        Assert.Equal(["customers", "orders"], after.Tables.Select(table => table.Name));
        Assert.All(after.Tables, table => Assert.Equal(ComparisonStatus.Identical, table.Status));
    }
}
