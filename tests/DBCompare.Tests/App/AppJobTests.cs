/*
 * The App's jobs through MainWindowViewModel, joined as the start joins it (real MySQL provider,
 * comparer, planner with the MySQL risk assessor, validator and generator with localized script
 * texts) against the test server, with test fakes in place of the WPF dialogs and clipboard.
 */
using DBCompare.App.Services;
using DBCompare.App.ViewModels;
using DBCompare.App.ViewModels.Comparison;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Updates;
using DBCompare.Providers.MySql.Comparison;
using DBCompare.Providers.MySql.Services;
using DBCompare.SqlGeneration.MySql;
using Microsoft.Extensions.Logging.Abstractions;

namespace DBCompare.Tests.App;

/// <summary>
/// xUnit builds a new instance per test, and InitializeAsync runs before each test, so every test
/// gets two fresh databases and a fresh view model.
/// </summary>
public sealed class AppJobTests : IAsyncLifetime
{
    /// <summary>
    /// Against the target, orders exists only here, customers.name is wider (100 against 50), and
    /// settings is the same on both sides.
    /// </summary>
    private const string SourceSql =
        "CREATE TABLE customers (id INT NOT NULL PRIMARY KEY, name VARCHAR(100) NOT NULL);" +
        "CREATE TABLE orders (id INT NOT NULL PRIMARY KEY, customer_id INT NOT NULL, KEY ix_customer (customer_id)," +
        " CONSTRAINT fk_orders_customers FOREIGN KEY (customer_id) REFERENCES customers (id));" +
        "CREATE TABLE settings (id INT NOT NULL PRIMARY KEY);";

    /// <summary>
    /// Tables a and b exist only in the target and reference each other in a cycle, so dropping
    /// either one needs the foreign keys of the cycle removed first; these are the two dependency
    /// steps that the plan tests look for.
    /// </summary>
    private const string TargetSql =
        "CREATE TABLE customers (id INT NOT NULL PRIMARY KEY, name VARCHAR(50) NOT NULL);" +
        "CREATE TABLE settings (id INT NOT NULL PRIMARY KEY);" +
        "CREATE TABLE a (id INT NOT NULL PRIMARY KEY, b_id INT);" +
        "CREATE TABLE b (id INT NOT NULL PRIMARY KEY, a_id INT, CONSTRAINT fk_b_a FOREIGN KEY (a_id) REFERENCES a (id));" +
        "ALTER TABLE a ADD CONSTRAINT fk_a_b FOREIGN KEY (b_id) REFERENCES b (id);";

    private readonly TestServer _server = new();
    private readonly FakeClipboardService _clipboard = new();
    private readonly MainWindowViewModel _viewModel;
    private string _source = string.Empty;
    private string _target = string.Empty;

    public AppJobTests()
    {
        var localization = new ResxLocalizationService();
        var dialogs = new FakeDialogs();
        var connectionFactory = new MySqlConnectionFactory();
        // The dialogs fake fills four constructor slots because it implements all four dialog
        // interfaces; the update service gets a fixed version and its own HttpClient, and no test
        // here starts an update check.
        _viewModel = new MainWindowViewModel(
            new MySqlConnectionTester(connectionFactory),
            new MySqlDatabaseCatalogReader(connectionFactory),
            new MySqlDatabaseSchemaReader(connectionFactory),
            new DatabaseSchemaComparer(),
            new SchemaChangePlanner(new MySqlColumnChangeRiskAssessor()),
            new SchemaChangeSelectionValidator(),
            new MySqlSchemaChangeSqlGenerator(new LocalizedSqlGenerationScriptTextProvider(localization)),
            _clipboard,
            dialogs,
            localization,
            dialogs,
            dialogs,
            new UpdateService(new FixedVersionProvider(), new HttpClient(), new UpdateSettings()),
            dialogs,
            NullLogger<MainWindowViewModel>.Instance,
            NullLogger<DatabaseConnectionViewModel>.Instance);
    }

    public async Task InitializeAsync()
    {
        // The server returns the names of the created databases; the tests use them for selections
        // and in expected script text.
        _source = await _server.CreateDatabaseAsync(SourceSql);
        _target = await _server.CreateDatabaseAsync(TargetSql);
    }

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    [Fact]
    public async Task Connect_ShowsFieldErrorsThenListsDatabases()
    {
        var connection = _viewModel.SourceConnection;
        // A host of only whitespace counts as missing, so the test command reports the field
        // message in StatusText.
        connection.Host = " ";

        await connection.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Enter a host.", connection.StatusText);

        // The same view model then gets valid settings, so a successful test follows the failed
        // one.
        await ConnectAsync(connection, _source);

        Assert.True(connection.IsConnectionVerified);
        Assert.False(string.IsNullOrWhiteSpace(connection.ServerVersion));
        // The list holds every database the server shows, so the target database is listed on the
        // source side too.
        Assert.Contains(_target, connection.AvailableDatabases);
        Assert.Equal(_source, connection.SelectedDatabase);
    }

    [Fact]
    public async Task LoadSchemas_ReadsBothSides()
    {
        await LoadBothSchemasAsync();

        // The source has 3 tables with 2 + 2 + 1 = 5 columns; the target has customers, settings,
        // a and b, which makes 4 tables.
        Assert.Equal("Loaded: 3 tables, 5 columns.", _viewModel.SourceSchemaStatusText);
        Assert.Equal(4, _viewModel.TargetTableCount);
        Assert.True(_viewModel.CompareSchemasCommand.CanExecute(null));
    }

    [Fact]
    public async Task Compare_FiltersAndSearchesTheTables()
    {
        await CompareAsync();

        // The default filter leaves out the identical settings table; the rest come in name order.
        Assert.Equal(["a", "b", "customers", "orders"], VisibleTables());
        _viewModel.SelectedStatusFilter = Filter(ComparisonStatusFilterKind.Identical);
        Assert.Equal(["settings"], VisibleTables());
        _viewModel.SelectedStatusFilter = Filter(ComparisonStatusFilterKind.All);
        // The search is trimmed and ignores case, so " ORD " matches only orders.
        _viewModel.TableSearchText = " ORD ";
        Assert.Equal(["orders"], VisibleTables());
        // When the search leaves one table, that table becomes the selection.
        Assert.Equal("orders", _viewModel.SelectedTableComparison?.Name);
        Assert.Equal(["PRIMARY", "ix_customer"], _viewModel.SelectedTableComparison!.Indexes.Select(index => index.Name));
    }

    [Fact]
    public async Task Plan_SelectsRecommendedAndDependencyStepsOnlyWithBothDrops()
    {
        await CompareAsync();

        // The recommended set creates orders and widens customers.name; the drops of a and b are
        // left out.
        _viewModel.SelectRecommendedChangesCommand.Execute(null);
        Assert.Equal(["CreateTable orders", "AlterColumn customers"], SelectedOperations());

        var dependencySteps = _viewModel.ChangeOperations.Where(operation => operation.IsDependencyOperation).ToArray();
        Assert.Equal(2, dependencySteps.Length);
        // With only one table of the cycle dropped, the foreign key drops stay unselected; they
        // follow only when both a and b are dropped.
        Operation(SchemaChangeKind.DropTable, "a").IsSelected = true;
        Assert.All(dependencySteps, step => Assert.False(step.IsSelected));
        Operation(SchemaChangeKind.DropTable, "b").IsSelected = true;
        Assert.All(dependencySteps, step => Assert.True(step.IsSelected));
    }

    [Fact]
    public async Task Generate_WritesThePreviewOrListsConflictsWithoutAScript()
    {
        await CompareAsync();
        _viewModel.SelectRecommendedChangesCommand.Execute(null);

        _viewModel.GenerateSqlPreviewCommand.Execute(null);
        // Names are qualified with the target database, so the script runs against the target
        // whatever connection executes it.
        Assert.Contains($"CREATE TABLE `{_target}`.`orders`", _viewModel.SqlPreview);
        Assert.Contains("MODIFY COLUMN `name` varchar(100)", _viewModel.SqlPreview);
        // Two statements: the creation of orders and the change to customers.name.
        Assert.Equal("2 statements generated.", _viewModel.SqlPreviewStatusText);

        _viewModel.ClearChangeSelectionCommand.Execute(null);
        // Adding the foreign key of orders without creating orders gives one blocking issue, and
        // the preview stays empty instead of holding a partial script.
        Operation(SchemaChangeKind.AddForeignKey, "orders").IsSelected = true;
        _viewModel.GenerateSqlPreviewCommand.Execute(null);

        Assert.Equal(string.Empty, _viewModel.SqlPreview);
        var issue = Assert.Single(_viewModel.SqlGenerationIssues);
        Assert.Equal("orders [foreign key: fk_orders_customers]", issue.ObjectName);
        Assert.True(issue.IsBlocking);
        Assert.Equal("The selection has 1 conflicts; no script was generated.", _viewModel.SqlPreviewStatusText);
    }

    [Fact]
    public async Task Copy_PutsThePreviewOnTheClipboard()
    {
        await CompareAsync();
        _viewModel.SelectRecommendedChangesCommand.Execute(null);
        _viewModel.GenerateSqlPreviewCommand.Execute(null);

        // The success text follows from the fake's TrySetText, which returns true for the
        // non-empty preview.
        _viewModel.CopySqlPreviewCommand.Execute(null);

        Assert.Equal(_viewModel.SqlPreview, _clipboard.Text);
        Assert.Equal("The script was copied to the clipboard.", _viewModel.ClipboardStatusText);
    }

    /// <summary>
    /// Fills host, port, user and password from the test server's settings; the database is chosen
    /// only after the test has run, when the list of databases has been read.
    /// </summary>
    private static async Task ConnectAsync(DatabaseConnectionViewModel connection, string database)
    {
        var settings = TestServer.Settings();
        connection.Host = settings.Host;
        connection.PortText = settings.Port.ToString();
        connection.UserName = settings.UserName;
        connection.Password = settings.Password;
        await connection.TestConnectionCommand.ExecuteAsync(null);
        connection.SelectedDatabase = database;
    }

    /// <summary>
    /// Both connections are made before either schema is loaded; Compare becomes available once
    /// both schemas are loaded.
    /// </summary>
    private async Task LoadBothSchemasAsync()
    {
        await ConnectAsync(_viewModel.SourceConnection, _source);
        await ConnectAsync(_viewModel.TargetConnection, _target);
        await _viewModel.LoadSourceSchemaCommand.ExecuteAsync(null);
        await _viewModel.LoadTargetSchemaCommand.ExecuteAsync(null);
    }

    private async Task CompareAsync()
    {
        await LoadBothSchemasAsync();
        _viewModel.CompareSchemasCommand.Execute(null);
    }

    private string[] VisibleTables() => _viewModel.VisibleTableComparisons.Select(table => table.Name).ToArray();

    private ComparisonStatusFilterOption Filter(ComparisonStatusFilterKind kind) =>
        _viewModel.StatusFilters.Single(filter => filter.Kind == kind);

    /// <summary>
    /// Each selected step becomes "Kind table", for example "AlterColumn customers".
    /// </summary>
    private string[] SelectedOperations() =>
        _viewModel.ChangeOperations
            .Where(operation => operation.IsSelected)
            .Select(operation => $"{operation.Kind} {operation.Operation.TableName}")
            .ToArray();

    /// <summary>
    /// Single throws when no step or several steps match, so a changed plan fails the test at this
    /// point.
    /// </summary>
    private SchemaChangeOperationItemViewModel Operation(SchemaChangeKind kind, string table) =>
        _viewModel.ChangeOperations.Single(operation => operation.Kind == kind && operation.Operation.TableName == table);

    private sealed class FixedVersionProvider : IAppVersionProvider
    {
        /// <summary>
        /// A fixed version string for the update service.
        /// </summary>
        public string GetCurrentVersion() => "1.0.0";
    }
}
