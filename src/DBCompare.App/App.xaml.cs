/*
 * The start: restores language and theme, creates the real services (MySQL provider, comparer,
 * planner with the MySQL risk assessor, validator, generator with localized script texts, dialogs,
 * update check and file logging under ApplicationPaths.LogDirectoryPath), then shows the main
 * window over MainWindowViewModel with its placement restored.
 */
using System.Net.Http;
using System.Windows;
using DBCompare.App.Services;
using DBCompare.App.Services.Updates;
using DBCompare.App.ViewModels;
using DBCompare.App.Views;
using DBCompare.Core.Comparison;
using DBCompare.Core.Updates;
using DBCompare.Providers.MySql.Comparison;
using DBCompare.Providers.MySql.Services;
using DBCompare.SqlGeneration.MySql;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;

namespace DBCompare.App;

public partial class App : Application
{
    private readonly HttpClient _httpClient = new();
    private ILoggerFactory? _loggerFactory;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var localizationService = new LocalizationService();
        localizationService.Initialize();
        var themeService = new ThemeService();
        themeService.Initialize();

        Directory.CreateDirectory(ApplicationPaths.LogDirectoryPath);
        _loggerFactory = LoggerFactory.Create(builder => builder.AddFile(
            Path.Combine(ApplicationPaths.LogDirectoryPath, "dbcompare-{0:yyyy-MM-dd}.log"),
            options => options.FormatLogFileName = fileName => string.Format(fileName, DateTime.Now)));

        var connectionFactory = new MySqlConnectionFactory();
        var viewModel = new MainWindowViewModel(
            new MySqlConnectionTester(connectionFactory),
            new MySqlDatabaseCatalogReader(connectionFactory),
            new MySqlDatabaseSchemaReader(connectionFactory),
            new DatabaseSchemaComparer(),
            new SchemaChangePlanner(new MySqlColumnChangeRiskAssessor()),
            new SchemaChangeSelectionValidator(),
            new MySqlSchemaChangeSqlGenerator(new LocalizedSqlGenerationScriptTextProvider(localizationService)),
            new ClipboardService(),
            new FileDialogService(localizationService),
            localizationService,
            new SettingsDialogService(themeService, localizationService),
            new AboutDialogService(localizationService),
            new UpdateService(
                new AssemblyAppVersionProvider(),
                _httpClient,
                UpdateSettings.Load(Path.Combine(AppContext.BaseDirectory, "update-settings.json"))),
            new UpdateDialogService(localizationService),
            _loggerFactory.CreateLogger<MainWindowViewModel>(),
            _loggerFactory.CreateLogger<DatabaseConnectionViewModel>());

        var mainWindow = new MainWindow { DataContext = viewModel };
        new WindowPlacementService().RestoreAndTrack(mainWindow);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _loggerFactory?.Dispose();
        _httpClient.Dispose();
        base.OnExit(e);
    }
}
