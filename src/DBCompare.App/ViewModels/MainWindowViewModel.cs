/*
 * Runs the main window's whole workflow in order: two connection view models feed schema reads,
 * the two loaded schemas feed a comparison, the comparison feeds a change plan, and the selected
 * plan operations feed a validated SQL preview that can be copied to the clipboard. Each stage
 * clears everything after it when its input changes: setting a schema resets the comparison, the
 * comparison reset clears the plan, and clearing the plan or changing the selection clears the
 * preview. A revision counter for each side lets a connection edit make a schema read that is
 * still running drop its result. Status texts are stored as unresolved LocalizedMessage values and
 * resolved on every read. A language change therefore only raises property notifications,
 * refreshes the item view models and regenerates the SQL script.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DBCompare.App.Services;
using DBCompare.App.Services.Updates;
using DBCompare.App.ViewModels.Comparison;
using DBCompare.Core.Comparison;
using DBCompare.Core.Enums;
using DBCompare.Core.Models;
using DBCompare.Core.Updates;
using DBCompare.Providers.Abstractions.Exceptions;
using DBCompare.Providers.Abstractions.Models;
using DBCompare.Providers.Abstractions.Services;
using DBCompare.SqlGeneration.Abstractions;
using Microsoft.Extensions.Logging;

namespace DBCompare.App.ViewModels;

/// <summary>
/// ObservableObject supplies SetProperty and OnPropertyChanged. Each private setter below acts on
/// SetProperty's return value, so its dependent notifications, command refreshes and downstream
/// resets run only when the stored value actually changes.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly IDatabaseSchemaReader _databaseSchemaReader;
    /// <summary>
    /// The four stage status fields hold unresolved messages rather than strings, so the matching
    /// *StatusText property can resolve them again in whatever language is current.
    /// </summary>
    private LocalizedMessage _sourceSchemaStatusMessage = LocalizedMessage.FromKey("Schema.Status.ConnectAndSelectDatabase");
    private LocalizedMessage _targetSchemaStatusMessage = LocalizedMessage.FromKey("Schema.Status.ConnectAndSelectDatabase");
    private DatabaseSchema? _sourceSchema;
    private DatabaseSchema? _targetSchema;
    /// <summary>
    /// These counters go up only in the connection change handlers. LoadSchemaAsync records the
    /// value when it starts and drops its outcome if the value has moved. For example, a read
    /// starts at 3, the user edits the host so the counter becomes 4, and when the read completes 3
    /// != 4, so the schema is discarded.
    /// </summary>
    private int _sourceSchemaRevision;
    private int _targetSchemaRevision;
    private readonly IDatabaseSchemaComparer _databaseSchemaComparer;
    private SchemaComparisonResult? _comparisonResult;
    private TableComparisonItemViewModel? _selectedTableComparison;
    /// <summary>
    /// This is the full, unfiltered list from the last comparison. VisibleTableComparisons is
    /// rebuilt from it on every filter or search change. The language handler walks this list
    /// rather than the visible one, so rows hidden by the filter are relocalized too.
    /// </summary>
    private readonly List<TableComparisonItemViewModel> _allTableComparisons = [];
    private LocalizedMessage _comparisonStatusMessage = LocalizedMessage.FromKey("Comparison.Status.LoadSchemasFirst");
    /// <summary>
    /// This is never null after construction: the constructor sets it to the first filter option
    /// and the public setter rejects null, because MatchesSelectedStatusFilter reads its Kind
    /// without a check.
    /// </summary>
    private ComparisonStatusFilterOption _selectedStatusFilter;
    private string _tableSearchText = string.Empty;
    private ColumnComparisonItemViewModel? _selectedColumnComparison;
    private bool _showIdenticalColumns;
    private string _columnSearchText = string.Empty;
    private readonly ISchemaChangePlanner _schemaChangePlanner;
    private SchemaChangePlan? _changePlan;
    private SchemaChangeOperationItemViewModel? _selectedChangeOperation;
    private LocalizedMessage _changePlanStatusMessage = LocalizedMessage.FromKey("ChangePlan.Status.CompareFirst");
    private readonly ISchemaChangeSqlGenerator _schemaChangeSqlGenerator;
    private readonly IClipboardService _clipboardService;
    private string _sqlPreview = string.Empty;
    private LocalizedMessage _sqlPreviewStatusMessage = LocalizedMessage.FromKey("SqlPreview.Status.SelectAndGenerate");
    private LocalizedMessage _clipboardStatusMessage = LocalizedMessage.Empty;
    private int _generatedStatementCount;
    private int _blockingSqlIssueCount;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// This is true while this class itself sets IsSelected on many operations. It makes
    /// ChangeOperation_OnPropertyChanged return early, so the dependency sync, count notifications
    /// and preview reset run once after the batch instead of once per item.
    /// </summary>
    private bool _isBulkUpdatingChangeSelection;
    private readonly IUpdateService _updateService;
    private readonly IUpdateDialogService _updateDialogService;
    private readonly ISchemaChangeSelectionValidator _schemaChangeSelectionValidator;

    public MainWindowViewModel(
        IDatabaseConnectionTester connectionTester,
        IDatabaseCatalogReader databaseCatalogReader,
        IDatabaseSchemaReader databaseSchemaReader,
        IDatabaseSchemaComparer databaseSchemaComparer,
        ISchemaChangePlanner schemaChangePlanner,
        ISchemaChangeSelectionValidator schemaChangeSelectionValidator,
        ISchemaChangeSqlGenerator schemaChangeSqlGenerator,
        IClipboardService clipboardService,
        IFileDialogService fileDialogService,
        ILocalizationService localizationService,
        ISettingsDialogService settingsDialogService,
        IAboutDialogService aboutDialogService,
        IUpdateService updateService,
        IUpdateDialogService updateDialogService,
        ILogger<MainWindowViewModel> logger,
        ILogger<DatabaseConnectionViewModel> databaseConnectionLogger)
    {
        // Four of the checked arguments (the tester, catalog reader, file dialog service and
        // connection logger) are not stored. They are only passed on to the two connection view
        // models built below.
        ArgumentNullException.ThrowIfNull(connectionTester);
        ArgumentNullException.ThrowIfNull(databaseCatalogReader);
        ArgumentNullException.ThrowIfNull(databaseSchemaReader);
        ArgumentNullException.ThrowIfNull(databaseSchemaComparer);
        ArgumentNullException.ThrowIfNull(schemaChangePlanner);
        ArgumentNullException.ThrowIfNull(fileDialogService);
        ArgumentNullException.ThrowIfNull(schemaChangeSqlGenerator);
        ArgumentNullException.ThrowIfNull(clipboardService);
        ArgumentNullException.ThrowIfNull(schemaChangeSelectionValidator);
        ArgumentNullException.ThrowIfNull(localizationService);
        ArgumentNullException.ThrowIfNull(settingsDialogService);
        ArgumentNullException.ThrowIfNull(aboutDialogService);
        ArgumentNullException.ThrowIfNull(updateService);
        ArgumentNullException.ThrowIfNull(updateDialogService);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(databaseConnectionLogger);

        _databaseSchemaReader = databaseSchemaReader;
        _databaseSchemaComparer = databaseSchemaComparer;
        _schemaChangePlanner = schemaChangePlanner;
        _schemaChangeSqlGenerator = schemaChangeSqlGenerator;
        _clipboardService = clipboardService;
        _localizationService = localizationService;
        _schemaChangeSelectionValidator = schemaChangeSelectionValidator;
        _updateService = updateService;
        _updateDialogService = updateDialogService;
        _logger = logger;
        // Each collection is created once and afterwards only cleared and refilled, so bindings
        // always see the same instance.
        VisibleTableComparisons = [];
        VisibleColumnComparisons = [];
        ChangeOperations = [];
        SqlGenerationIssues = [];

        // The list order is the order offered to the user, and index 0 (DifferencesOnly) is the
        // default selection set just below. Each option resolves its own label through the
        // localization service.
        StatusFilters =
        [
            new(
                ComparisonStatusFilterKind.DifferencesOnly,
                "Comparison.Filter.DifferencesOnly",
                localizationService),
            new(
                ComparisonStatusFilterKind.All,
                "Comparison.Filter.All",
                localizationService),
            new(
                ComparisonStatusFilterKind.Different,
                "Comparison.Filter.Different",
                localizationService),
            new(
                ComparisonStatusFilterKind.SourceOnly,
                "Comparison.Filter.SourceOnly",
                localizationService),
            new(
                ComparisonStatusFilterKind.TargetOnly,
                "Comparison.Filter.TargetOnly",
                localizationService),
            new(
                ComparisonStatusFilterKind.Identical,
                "Comparison.Filter.Identical",
                localizationService)
        ];

        _selectedStatusFilter = StatusFilters[0];

        // The source and target connections are built from the same services. Only the title key
        // differs, so both panels behave identically.
        SourceConnection = new DatabaseConnectionViewModel(
            "Connection.Source.Title",
            connectionTester,
            databaseCatalogReader,
            fileDialogService,
            localizationService,
            databaseConnectionLogger);
        TargetConnection = new DatabaseConnectionViewModel(
            "Connection.Target.Title",
            connectionTester,
            databaseCatalogReader,
            fileDialogService,
            localizationService,
            databaseConnectionLogger);

        // Can-execute predicates are evaluated again only when NotifyCanExecuteChanged is called.
        // The connection change handlers refresh the load commands, and the schema and selection
        // setters refresh the others.
        LoadSourceSchemaCommand = new AsyncRelayCommand(
            LoadSourceSchemaAsync,
            CanLoadSourceSchema);
        LoadTargetSchemaCommand = new AsyncRelayCommand(
            LoadTargetSchemaAsync,
            CanLoadTargetSchema);
        // Comparing is enabled once both schemas are loaded. Both schema setters call
        // NotifyCanExecuteChanged on this command whenever a schema appears or is cleared.
        CompareSchemasCommand = new RelayCommand(
            CompareSchemas,
            () => AreBothSchemasLoaded);

        // Selecting recommended changes needs a plan with at least one operation. The ChangePlan
        // setter refreshes this command.
        SelectRecommendedChangesCommand = new RelayCommand(
            SelectRecommendedChanges,
            () => HasPlannedChanges);

        // Clearing is enabled only while at least one operation is selected.
        // NotifyChangeSelectionChanged refreshes it after every selection change.
        ClearChangeSelectionCommand = new RelayCommand(
            ClearChangeSelection,
            () => SelectedChangeCount > 0);

        // Generating needs a target schema and at least one selected operation. It does not depend
        // on earlier issues, so a blocked selection can be edited and tried again.
        GenerateSqlPreviewCommand = new RelayCommand(
            GenerateSqlPreview,
            CanGenerateSqlPreview);

        CopySqlPreviewCommand = new RelayCommand(
            CopySqlPreview,
            () => HasSqlPreview);
        // The settings and about commands forward straight to their dialog services with no checks
        // or state of their own.
        ShowSettingsDialogCommand = new RelayCommand(settingsDialogService.ShowSettingsDialog);
        // AsyncRelayCommand passes its own cancellation token to CheckForUpdatesAsync.
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
        ShowAboutDialogCommand = new RelayCommand(aboutDialogService.ShowAboutDialog);
        

        // The handlers filter events by property name, so only connection edits that can change
        // the schema throw away the loaded schema. The language event refreshes every resolved
        // text.
        SourceConnection.PropertyChanged += SourceConnection_OnPropertyChanged;
        TargetConnection.PropertyChanged += TargetConnection_OnPropertyChanged;
        _localizationService.LanguageChanged += LocalizationService_OnLanguageChanged;
    }

    public string ApplicationTitle => "SchemaWerk";

    /// <summary>
    /// The four workflow texts are computed on every read. The setters they depend on and the
    /// language handler raise them explicitly.
    /// </summary>
    public string SourceWorkflowStatusText =>
        SourceSchema is null
            ? _localizationService.GetString("Workflow.Status.SourceNotLoaded")
            : _localizationService.Format("Workflow.Status.SourceTablesFormat", SourceTableCount);

    public string TargetWorkflowStatusText =>
        TargetSchema is null
            ? _localizationService.GetString("Workflow.Status.TargetNotLoaded")
            : _localizationService.Format("Workflow.Status.TargetTablesFormat", TargetTableCount);

    /// <summary>
    /// With a plan, the text gets the live selected count and the planned total. For example, 3
    /// selected of 7 passes 3 and 7 to the format. Without a plan, a pending text is shown.
    /// </summary>
    public string ChangePlanWorkflowStatusText =>
        HasChangePlan
            ? _localizationService.Format(
                "Workflow.Status.PlanFormat",
                SelectedChangeCount,
                PlannedOperationCount)
            : _localizationService.GetString("Workflow.Status.PlanPending");

    public string SqlWorkflowStatusText =>
        HasSqlPreview
            ? _localizationService.Format("Workflow.Status.SqlFormat", GeneratedStatementCount)
            : _localizationService.GetString("Workflow.Status.SqlNotGenerated");

    public IRelayCommand ShowSettingsDialogCommand { get; }
    
    public IAsyncRelayCommand CheckForUpdatesCommand { get; }
    public IRelayCommand ShowAboutDialogCommand { get; }
    
    /// <summary>
    /// Asks the update service for a result, logs it at a level that depends on whether it is an
    /// error, and always shows the dialog unless the check was cancelled.
    /// </summary>
    private async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Checking for SchemaWerk updates.");

        try
        {
            var updateResult = await _updateService.CheckForUpdatesAsync(cancellationToken);

            // An error result is still passed to the dialog below. Only the log level and the
            // logged fields differ from a normal result.
            if (updateResult.IsError)
            {
                _logger.LogWarning(
                    updateResult.Exception,
                    "SchemaWerk update check did not complete successfully. Status={Status}; Diagnostic={DiagnosticMessage}.",
                    updateResult.Status,
                    updateResult.DiagnosticMessage);
            }
            else
            {
                _logger.LogInformation(
                    "SchemaWerk update check completed. Status={Status}; CurrentVersion={CurrentVersion}; LatestVersion={LatestVersion}.",
                    updateResult.Status,
                    updateResult.CurrentVersion,
                    updateResult.LatestVersion);
            }

            _updateDialogService.ShowUpdateCheckResult(updateResult);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("SchemaWerk update check cancelled.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "SchemaWerk update check failed unexpectedly.");

            // For an unexpected failure, a minimal result is built with only the status and
            // channel set, so the user still gets a dialog.
            _updateDialogService.ShowUpdateCheckResult(
                new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Failed,
                    DistributionChannel = DistributionChannel.Unknown
                });
        }
    }

    public DatabaseConnectionViewModel SourceConnection { get; }

    public DatabaseConnectionViewModel TargetConnection { get; }

    /// <summary>
    /// Any change here, including to null, raises the dependent counts and texts, refreshes the
    /// compare command and resets the comparison, which in turn clears the plan and the SQL
    /// preview.
    /// </summary>
    public DatabaseSchema? SourceSchema
    {
        get => _sourceSchema;
        private set
        {
            if (SetProperty(ref _sourceSchema, value))
            {
                OnPropertyChanged(nameof(SourceTableCount));
                OnPropertyChanged(nameof(SourceColumnCount));
                OnPropertyChanged(nameof(SourceWorkflowStatusText));
                OnPropertyChanged(nameof(AreBothSchemasLoaded));
                CompareSchemasCommand.NotifyCanExecuteChanged();
                ResetComparison();
            }
        }
    }

    /// <summary>
    /// This mirrors SourceSchema exactly for the target side. Replacing or clearing the target also
    /// makes any generated preview invalid, because GenerateSqlPreview validates against
    /// TargetSchema.
    /// </summary>
    public DatabaseSchema? TargetSchema
    {
        get => _targetSchema;
        private set
        {
            if (SetProperty(ref _targetSchema, value))
            {
                OnPropertyChanged(nameof(TargetTableCount));
                OnPropertyChanged(nameof(TargetColumnCount));
                OnPropertyChanged(nameof(TargetWorkflowStatusText));
                OnPropertyChanged(nameof(AreBothSchemasLoaded));
                CompareSchemasCommand.NotifyCanExecuteChanged();
                ResetComparison();
            }
        }
    }

    public ObservableCollection<TableComparisonItemViewModel> VisibleTableComparisons { get; }

    /// <summary>
    /// All summary counts are derived from this result, so they are raised together here and read
    /// as 0 while no comparison exists.
    /// </summary>
    public SchemaComparisonResult? ComparisonResult
    {
        get => _comparisonResult;
        private set
        {
            if (SetProperty(ref _comparisonResult, value))
            {
                OnPropertyChanged(nameof(HasComparison));
                OnPropertyChanged(nameof(IdenticalTableCount));
                OnPropertyChanged(nameof(DifferentTableCount));
                OnPropertyChanged(nameof(SourceOnlyTableCount));
                OnPropertyChanged(nameof(TargetOnlyTableCount));
                OnPropertyChanged(nameof(DifferentColumnCount));
                OnPropertyChanged(nameof(DifferentIndexCount));
                OnPropertyChanged(nameof(DifferentTablePropertyCount));
                OnPropertyChanged(nameof(DifferentForeignKeyCount));
            }
        }
    }

    public bool HasSelectedColumnComparison => SelectedColumnComparison is not null;

    public bool HasComparison => ComparisonResult is not null;

    public int IdenticalTableCount => ComparisonResult?.IdenticalTableCount ?? 0;

    public int DifferentTableCount => ComparisonResult?.DifferentTableCount ?? 0;

    public int SourceOnlyTableCount => ComparisonResult?.SourceOnlyTableCount ?? 0;

    public int TargetOnlyTableCount => ComparisonResult?.TargetOnlyTableCount ?? 0;

    public int DifferentColumnCount => ComparisonResult?.DifferentColumnCount ?? 0;

    public string ComparisonStatusText => _comparisonStatusMessage.Resolve(_localizationService);

    public IReadOnlyList<ComparisonStatusFilterOption> StatusFilters { get; }

    public ObservableCollection<ColumnComparisonItemViewModel> VisibleColumnComparisons { get; }

    /// <summary>
    /// The column selection is cleared before the column list is rebuilt, so
    /// RefreshVisibleColumnComparisons finds no previous name to restore and selects the new
    /// table's first visible column, or none.
    /// </summary>
    public TableComparisonItemViewModel? SelectedTableComparison
    {
        get => _selectedTableComparison;
        set
        {
            if (SetProperty(ref _selectedTableComparison, value))
            {
                SelectedColumnComparison = null;
                RefreshVisibleColumnComparisons();
            }
        }
    }

    public ColumnComparisonItemViewModel? SelectedColumnComparison
    {
        get => _selectedColumnComparison;
        set
        {
            if (SetProperty(ref _selectedColumnComparison, value))
            {
                OnPropertyChanged(nameof(HasSelectedColumnComparison));
            }
        }
    }

    /// <summary>
    /// Null is rejected before storing because the table filter reads Kind on every refresh. A new
    /// option immediately rebuilds the visible tables.
    /// </summary>
    public ComparisonStatusFilterOption SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        set
        {
            ArgumentNullException.ThrowIfNull(value);

            if (SetProperty(ref _selectedStatusFilter, value))
            {
                RefreshVisibleTableComparisons();
            }
        }
    }

    /// <summary>
    /// Every keystroke rebuilds the visible tables. The text is trimmed and compared without case
    /// only at match time, so the stored value keeps whatever the user typed.
    /// </summary>
    public string TableSearchText
    {
        get => _tableSearchText;
        set
        {
            if (SetProperty(ref _tableSearchText, value))
            {
                RefreshVisibleTableComparisons();
            }
        }
    }

    /// <summary>
    /// Every keystroke rebuilds the visible columns of the selected table, using a trimmed,
    /// case-insensitive substring match.
    /// </summary>
    public string ColumnSearchText
    {
        get => _columnSearchText;
        set
        {
            if (SetProperty(ref _columnSearchText, value))
            {
                RefreshVisibleColumnComparisons();
            }
        }
    }

    /// <summary>
    /// Turning this on or off rebuilds the column list. It has no effect for a table whose own
    /// status is Identical, because that table's columns are never filtered by status.
    /// </summary>
    public bool ShowIdenticalColumns
    {
        get => _showIdenticalColumns;
        set
        {
            if (SetProperty(ref _showIdenticalColumns, value))
            {
                RefreshVisibleColumnComparisons();
            }
        }
    }

    /// <summary>
    /// These counts read the collections live. The collections' own change events do not raise them
    /// on this view model, so every rebuild below raises them by hand.
    /// </summary>
    public int VisibleTableCount => VisibleTableComparisons.Count;

    public int VisibleColumnCount => VisibleColumnComparisons.Count;

    public IRelayCommand CompareSchemasCommand { get; }

    public int SourceTableCount => SourceSchema?.TableCount ?? 0;

    public int SourceColumnCount => SourceSchema?.ColumnCount ?? 0;

    public int TargetTableCount => TargetSchema?.TableCount ?? 0;

    public int TargetColumnCount => TargetSchema?.ColumnCount ?? 0;

    public bool AreBothSchemasLoaded => SourceSchema is not null && TargetSchema is not null;

    public string SourceSchemaStatusText => _sourceSchemaStatusMessage.Resolve(_localizationService);

    public string TargetSchemaStatusText => _targetSchemaStatusMessage.Resolve(_localizationService);

    public IAsyncRelayCommand LoadSourceSchemaCommand { get; }

    public IAsyncRelayCommand LoadTargetSchemaCommand { get; }

    public ObservableCollection<SchemaChangeOperationItemViewModel> ChangeOperations { get; }

    public SchemaChangePlan? ChangePlan
    {
        get => _changePlan;
        private set
        {
            if (SetProperty(ref _changePlan, value))
            {
                OnPropertyChanged(nameof(HasChangePlan));
                OnPropertyChanged(nameof(HasPlannedChanges));
                OnPropertyChanged(nameof(PlannedOperationCount));
                OnPropertyChanged(nameof(ChangePlanWorkflowStatusText));
                OnPropertyChanged(nameof(NonDestructiveChangeCount));
                OnPropertyChanged(nameof(ReviewRequiredChangeCount));
                OnPropertyChanged(nameof(DestructiveChangeCount));
                SelectRecommendedChangesCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(AutomaticallyRequiredOperationCount));
            }
        }
    }

    public SchemaChangeOperationItemViewModel? SelectedChangeOperation
    {
        get => _selectedChangeOperation;
        set
        {
            if (SetProperty(ref _selectedChangeOperation, value))
            {
                OnPropertyChanged(nameof(HasSelectedChangeOperation));
            }
        }
    }

    public bool HasChangePlan => ChangePlan is not null;

    public bool HasPlannedChanges => ChangePlan?.HasChanges ?? false;

    public bool HasSelectedChangeOperation => SelectedChangeOperation is not null;

    public int PlannedOperationCount => ChangePlan?.OperationCount ?? 0;

    public int NonDestructiveChangeCount => ChangePlan?.NonDestructiveCount ?? 0;

    public int ReviewRequiredChangeCount => ChangePlan?.ReviewRequiredCount ?? 0;

    public int DestructiveChangeCount => ChangePlan?.DestructiveCount ?? 0;

    /// <summary>
    /// This is counted over all operations on every read rather than cached. Any code that changes
    /// IsSelected therefore has to go through NotifyChangeSelectionChanged for the UI to update.
    /// </summary>
    public int SelectedChangeCount => ChangeOperations.Count(operation => operation.IsSelected);

    public string ChangePlanStatusText => _changePlanStatusMessage.Resolve(_localizationService);

    public IRelayCommand SelectRecommendedChangesCommand { get; }

    public IRelayCommand ClearChangeSelectionCommand { get; }

    /// <summary>
    /// The same two conditions are checked again in LoadSchemaAsync, which reports which one is
    /// missing instead of doing nothing silently.
    /// </summary>
    private bool CanLoadSourceSchema()
    {
        return SourceConnection.IsConnectionVerified
               && !string.IsNullOrWhiteSpace(SourceConnection.SelectedDatabase);
    }

    private bool CanLoadTargetSchema()
    {
        return TargetConnection.IsConnectionVerified
               && !string.IsNullOrWhiteSpace(TargetConnection.SelectedDatabase);
    }

    private Task LoadSourceSchemaAsync(CancellationToken cancellationToken)
    {
        return LoadSchemaAsync(
            SourceConnection,
            isSource: true,
            cancellationToken);
    }

    private Task LoadTargetSchemaAsync(CancellationToken cancellationToken)
    {
        return LoadSchemaAsync(
            TargetConnection,
            isSource: false,
            cancellationToken);
    }

    /// <summary>
    /// Reads one side's schema: it checks the preconditions, builds the connection settings, clears
    /// the old schema, awaits the reader, and applies the result only if no connection edit
    /// happened meanwhile. Each failure path reports a status only if the revision still matches.
    /// </summary>
    private async Task LoadSchemaAsync(
        DatabaseConnectionViewModel connectionViewModel,
        bool isSource,
        CancellationToken cancellationToken)
    {
        // The guards report the first condition that is not met. They repeat the can-execute rules
        // because the command may run before its enabled state was refreshed.
        if (!connectionViewModel.IsConnectionVerified)
        {
            SetSchemaStatus(isSource, LocalizedMessage.FromKey("Schema.Status.TestConnectionFirst"));
            return;
        }

        if (string.IsNullOrWhiteSpace(connectionViewModel.SelectedDatabase))
        {
            SetSchemaStatus(isSource, LocalizedMessage.FromKey("Schema.Status.SelectDatabase"));
            return;
        }

        // On failure the connection view model's error text is shown as is through FromRaw, not as
        // a resource key.
        if (!connectionViewModel.TryCreateSelectedDatabaseConnectionSettings(
                out DatabaseConnectionSettings? connectionSettings,
                out string? errorMessage))
        {
            SetSchemaStatus(isSource, LocalizedMessage.FromRaw(errorMessage!));
            return;
        }

        // The revision is captured before the schema is cleared. Clearing goes through the setter
        // but does not touch the counter, so only a connection edit during the await can make it
        // differ.
        int revisionAtStart = GetSchemaRevision(isSource);

        // The old schema is cleared first. Its setter resets the comparison and plan, so no
        // results from the previous schema stay on screen beside the loading status.
        SetSchema(isSource, null);
        SetSchemaStatus(
            isSource,
            LocalizedMessage.FromKey(
                "Schema.Status.LoadingFormat",
                connectionSettings.DatabaseName));

        _logger.LogInformation(
            "Reading {SchemaRole} schema for database {DatabaseName}.",
            GetSchemaRoleName(isSource),
            connectionSettings.DatabaseName);

        try
        {
            DatabaseSchema schema =
                await _databaseSchemaReader.ReadSchemaAsync(
                    connectionSettings,
                    cancellationToken);

            // A stale result is dropped without touching the status, because the connection
            // handler that bumped the revision already set the idle status for the new settings.
            if (revisionAtStart != GetSchemaRevision(isSource))
            {
                return;
            }

            SetSchema(isSource, schema);
            SetSchemaStatus(
                isSource,
                LocalizedMessage.FromKey(
                    "Schema.Status.LoadedFormat",
                    schema.TableCount,
                    schema.ColumnCount));

            _logger.LogInformation(
                "Read {SchemaRole} schema. Tables={TableCount}; Columns={ColumnCount}.",
                GetSchemaRoleName(isSource),
                schema.TableCount,
                schema.ColumnCount);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Schema reading cancelled for {SchemaRole} schema.",
                GetSchemaRoleName(isSource));

            if (revisionAtStart == GetSchemaRevision(isSource))
            {
                SetSchemaStatus(isSource, LocalizedMessage.FromKey("Schema.Status.LoadCancelled"));
            }
        }
        catch (DatabaseOperationException exception)
        {
            _logger.LogWarning(
                exception,
                "Schema reading failed for {SchemaRole} schema.",
                GetSchemaRoleName(isSource));

            if (revisionAtStart == GetSchemaRevision(isSource))
            {
                SetSchemaStatus(isSource, LocalizedMessage.FromRaw(exception.Message));
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Unexpected schema reading failure for {SchemaRole} schema.",
                GetSchemaRoleName(isSource));

            if (revisionAtStart == GetSchemaRevision(isSource))
            {
                SetSchemaStatus(
                    isSource,
                    LocalizedMessage.FromKey("Schema.Status.LoadFailed"));
            }
        }
    }

    /// <summary>
    /// The order matters here. The revision is bumped first, so a read that finishes before the
    /// cancellation reaches it still discards its result. Then the read is cancelled, the schema is
    /// cleared (which resets comparison and plan), the idle status is chosen and the load command
    /// is refreshed.
    /// </summary>
    private void SourceConnection_OnPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!ConnectionChangeAffectsSchema(e.PropertyName))
        {
            return;
        }

        _sourceSchemaRevision++;
        LoadSourceSchemaCommand.Cancel();
        SourceSchema = null;
        SetSchemaStatus(isSource: true, CreateIdleSchemaStatus(SourceConnection));
        LoadSourceSchemaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This is the target-side mirror of the source handler, with the same order and the same
    /// revision rules.
    /// </summary>
    private void TargetConnection_OnPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!ConnectionChangeAffectsSchema(e.PropertyName))
        {
            return;
        }

        _targetSchemaRevision++;
        LoadTargetSchemaCommand.Cancel();
        TargetSchema = null;
        SetSchemaStatus(isSource: false, CreateIdleSchemaStatus(TargetConnection));
        LoadTargetSchemaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only these property names invalidate a loaded schema, and every other property change is
    /// ignored. IsConnectionVerified is included, so losing verification drops the schema even if
    /// no field was edited.
    /// </summary>
    private static bool ConnectionChangeAffectsSchema(string? propertyName)
    {
        return propertyName is
            nameof(DatabaseConnectionViewModel.Host)
            or nameof(DatabaseConnectionViewModel.PortText)
            or nameof(DatabaseConnectionViewModel.UserName)
            or nameof(DatabaseConnectionViewModel.Password)
            or nameof(DatabaseConnectionViewModel.ConnectionTimeoutText)
            or nameof(DatabaseConnectionViewModel.SelectedSslMode)
            or nameof(DatabaseConnectionViewModel.SslCaFilePath)
            or nameof(DatabaseConnectionViewModel.SelectedDatabase)
            or nameof(DatabaseConnectionViewModel.IsConnectionVerified);
    }

    /// <summary>
    /// Picks the first unmet requirement. An unverified connection asks for a connection test, a
    /// verified one with no database asks for a selection, and otherwise the side is ready to load.
    /// </summary>
    private static LocalizedMessage CreateIdleSchemaStatus(
        DatabaseConnectionViewModel connectionViewModel)
    {
        if (!connectionViewModel.IsConnectionVerified)
        {
            return LocalizedMessage.FromKey("Schema.Status.TestConnectionFirst");
        }

        if (string.IsNullOrWhiteSpace(connectionViewModel.SelectedDatabase))
        {
            return LocalizedMessage.FromKey("Schema.Status.SelectDatabase");
        }

        return LocalizedMessage.FromKey("Schema.Status.Ready");
    }

    /// <summary>
    /// This is used only in log messages, so it stays as fixed English text and is not localized.
    /// </summary>
    private static string GetSchemaRoleName(bool isSource)
    {
        return isSource
            ? "source"
            : "target";
    }

    private int GetSchemaRevision(bool isSource)
    {
        return isSource
            ? _sourceSchemaRevision
            : _targetSchemaRevision;
    }

    /// <summary>
    /// Assigning through the public properties rather than the fields makes sure the setters'
    /// notifications and comparison reset always run.
    /// </summary>
    private void SetSchema(bool isSource, DatabaseSchema? schema)
    {
        if (isSource)
        {
            SourceSchema = schema;
        }
        else
        {
            TargetSchema = schema;
        }
    }

    private void SetSchemaStatus(bool isSource, LocalizedMessage statusMessage)
    {
        ArgumentNullException.ThrowIfNull(statusMessage);

        if (isSource)
        {
            _sourceSchemaStatusMessage = statusMessage;
            OnPropertyChanged(nameof(SourceSchemaStatusText));
        }
        else
        {
            _targetSchemaStatusMessage = statusMessage;
            OnPropertyChanged(nameof(TargetSchemaStatusText));
        }
    }

    /// <summary>
    /// Runs synchronously. It compares, stores the result, rebuilds the table rows, refreshes the
    /// visible list (which selects a table and its columns), builds and applies the plan, and then
    /// sets the status. Any exception anywhere in that chain wipes all comparison and plan state.
    /// </summary>
    private void CompareSchemas()
    {
        if (SourceSchema is null || TargetSchema is null)
        {
            SetComparisonStatus("Comparison.Status.BothSchemasRequired");
            return;
        }

        SetComparisonStatus("Comparison.Status.Comparing");

        try
        {
            _logger.LogInformation(
                "Comparing loaded schemas. SourceTables={SourceTableCount}; TargetTables={TargetTableCount}.",
                SourceSchema.TableCount,
                TargetSchema.TableCount);

            SchemaComparisonResult comparisonResult =
                _databaseSchemaComparer.Compare(SourceSchema, TargetSchema);

            ComparisonResult = comparisonResult;

            // The rows are rebuilt wholesale from the new result. RefreshVisibleTableComparisons
            // then tries to keep the previously selected table by exact name before falling back
            // to the first visible row.
            _allTableComparisons.Clear();
            _allTableComparisons.AddRange(
                comparisonResult.Tables.Select(
                    table => new TableComparisonItemViewModel(
                        table,
                        _localizationService)));
            RefreshVisibleTableComparisons();

            // Planning runs inside the same try block, so a planner failure also discards the
            // comparison that just succeeded.
            SchemaChangePlan changePlan =
                _schemaChangePlanner.CreatePlan(comparisonResult);
            ApplyChangePlan(changePlan);

            // The differences status passes the different, source-only and target-only counts in
            // that order to the format string.
            if (comparisonResult.HasDifferences)
            {
                SetComparisonStatus(
                    "Comparison.Status.CompletedWithDifferencesFormat",
                    comparisonResult.DifferentTableCount,
                    comparisonResult.SourceOnlyTableCount,
                    comparisonResult.TargetOnlyTableCount);
            }
            else
            {
                SetComparisonStatus("Comparison.Status.CompletedIdentical");
            }

            _logger.LogInformation(
                "Schema comparison completed. HasDifferences={HasDifferences}; PlannedOperations={OperationCount}.",
                comparisonResult.HasDifferences,
                changePlan.OperationCount);
        }
        catch (Exception exception)
        {
            // This clears the same state as ResetComparison but keeps the search texts and sets a
            // failed status instead of a ready status.
            _logger.LogError(
                exception,
                "Schema comparison failed unexpectedly.");

            ComparisonResult = null;
            _allTableComparisons.Clear();
            VisibleTableComparisons.Clear();
            VisibleColumnComparisons.Clear();
            SelectedTableComparison = null;
            SelectedColumnComparison = null;
            OnPropertyChanged(nameof(VisibleTableCount));
            OnPropertyChanged(nameof(VisibleColumnCount));
            ResetChangePlan();
            SetComparisonStatus("Comparison.Status.Failed");
        }
    }

    /// <summary>
    /// Rebuilds the visible tables from the full list through the status filter and the search,
    /// then restores the selection by exact name, falling back to the first row, or to null when
    /// nothing matches. For example, with orders selected, searching ord keeps orders; searching
    /// cust hides it and selects the first matching table instead.
    /// </summary>
    private void RefreshVisibleTableComparisons()
    {
        string? previouslySelectedName = SelectedTableComparison?.Name;

        // The query is lazy and is enumerated only in the loop below, after the clear. It reads
        // _allTableComparisons, not the collection being cleared.
        IEnumerable<TableComparisonItemViewModel> visibleTables =
            _allTableComparisons
                .Where(MatchesSelectedStatusFilter)
                .Where(MatchesTableSearch);

        VisibleTableComparisons.Clear();

        foreach (TableComparisonItemViewModel table in visibleTables)
        {
            VisibleTableComparisons.Add(table);
        }

        OnPropertyChanged(nameof(VisibleTableCount));

        SelectedTableComparison =
            VisibleTableComparisons.FirstOrDefault(table =>
                string.Equals(
                    table.Name,
                    previouslySelectedName,
                    StringComparison.Ordinal)) ??
            VisibleTableComparisons.FirstOrDefault();
    }

    /// <summary>
    /// DifferencesOnly admits every status except Identical, so different, source-only and
    /// target-only tables all pass. A filter kind not listed here shows every table.
    /// </summary>
    private bool MatchesSelectedStatusFilter(TableComparisonItemViewModel table)
    {
        return SelectedStatusFilter.Kind switch
        {
            ComparisonStatusFilterKind.DifferencesOnly =>
                table.Status != ComparisonStatus.Identical,
            ComparisonStatusFilterKind.All =>
                true,
            ComparisonStatusFilterKind.Identical =>
                table.Status == ComparisonStatus.Identical,
            ComparisonStatusFilterKind.Different =>
                table.Status == ComparisonStatus.Different,
            ComparisonStatusFilterKind.SourceOnly =>
                table.Status == ComparisonStatus.SourceOnly,
            ComparisonStatusFilterKind.TargetOnly =>
                table.Status == ComparisonStatus.TargetOnly,
            _ =>
                true
        };
    }

    /// <summary>
    /// Empty or whitespace search text matches every table. Otherwise the trimmed text must appear
    /// anywhere in the name, ignoring case, so " ord " matches Orders.
    /// </summary>
    private bool MatchesTableSearch(TableComparisonItemViewModel table)
    {
        if (string.IsNullOrWhiteSpace(TableSearchText))
        {
            return true;
        }

        return table.Name.Contains(
            TableSearchText.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Called from both schema setters. Clearing the search texts raises their setters, which
    /// rebuild the now empty lists. AreBothSchemasLoaded is read after the new schema value is
    /// stored, so the status reflects the current pair. The plan and preview are cleared last.
    /// </summary>
    private void ResetComparison()
    {
        ComparisonResult = null;
        _allTableComparisons.Clear();
        VisibleTableComparisons.Clear();
        VisibleColumnComparisons.Clear();
        SelectedTableComparison = null;
        SelectedColumnComparison = null;
        TableSearchText = string.Empty;
        ColumnSearchText = string.Empty;

        OnPropertyChanged(nameof(VisibleTableCount));
        OnPropertyChanged(nameof(VisibleColumnCount));
        SetComparisonStatus(
            AreBothSchemasLoaded
                ? "Comparison.Status.Ready"
                : "Comparison.Status.LoadSchemasFirst");
        ResetChangePlan();
    }

    /// <summary>
    /// Shows the selected table's columns, hiding identical ones unless ShowIdenticalColumns is on
    /// or the table itself is Identical, then applies the trimmed, case-insensitive name search.
    /// The selection is restored by name ignoring case, unlike tables, which are restored by exact
    /// name.
    /// </summary>
    private void RefreshVisibleColumnComparisons()
    {
        string? previouslySelectedName = SelectedColumnComparison?.Name;

        VisibleColumnComparisons.Clear();

        // With no table selected, the list stays empty and the column selection is cleared, so no
        // column detail is left from a table that is gone.
        if (SelectedTableComparison is null)
        {
            SelectedColumnComparison = null;
            OnPropertyChanged(nameof(VisibleColumnCount));
            return;
        }

        IEnumerable<ColumnComparisonItemViewModel> visibleColumns =
            SelectedTableComparison.Columns;

        bool isIdenticalTable =
            SelectedTableComparison.Status == ComparisonStatus.Identical;

        if (!ShowIdenticalColumns && !isIdenticalTable)
        {
            visibleColumns = visibleColumns.Where(column =>
                column.Status != ComparisonStatus.Identical);
        }

        if (!string.IsNullOrWhiteSpace(ColumnSearchText))
        {
            string searchText = ColumnSearchText.Trim();

            visibleColumns = visibleColumns.Where(column =>
                column.Name.Contains(
                    searchText,
                    StringComparison.OrdinalIgnoreCase));
        }

        foreach (ColumnComparisonItemViewModel column in visibleColumns)
        {
            VisibleColumnComparisons.Add(column);
        }

        OnPropertyChanged(nameof(VisibleColumnCount));

        SelectedColumnComparison =
            VisibleColumnComparisons.FirstOrDefault(column =>
                string.Equals(
                    column.Name,
                    previouslySelectedName,
                    StringComparison.OrdinalIgnoreCase)) ??
            VisibleColumnComparisons.FirstOrDefault();
    }

    /// <summary>
    /// Replaces the operation rows with the new plan's. Old items are detached first, each new item
    /// is subscribed for selection changes, and the first item is focused. The items keep whatever
    /// selection they start with, because no dependency sync runs here. The plan and preview
    /// statuses then match whether the plan has changes.
    /// </summary>
    private void ApplyChangePlan(SchemaChangePlan changePlan)
    {
        ClearChangeOperations();
        ChangePlan = changePlan;

        foreach (SchemaChangeOperation operation in changePlan.Operations)
        {
            SchemaChangeOperationItemViewModel operationItem =
                new(operation, _localizationService);

            operationItem.PropertyChanged += ChangeOperation_OnPropertyChanged;

            ChangeOperations.Add(operationItem);
        }

        SelectedChangeOperation = ChangeOperations.FirstOrDefault();

        NotifyChangeSelectionChanged();

        SetChangePlanStatus(
            changePlan.HasChanges
                ? CreateChangePlanStatusMessage(changePlan)
                : LocalizedMessage.FromKey("ChangePlan.Status.NoChangesRequired"));

        ResetSqlPreview(
            LocalizedMessage.FromKey(
                changePlan.HasChanges
                    ? "SqlPreview.Status.SelectAndGenerate"
                    : "SqlPreview.Status.NoChangesRequired"));
    }

    /// <summary>
    /// Only NonDestructive operations are selected and everything else is cleared. The dependency
    /// sync that follows then decides the dependency operations from the DropTable selections
    /// that result.
    /// </summary>
    private void SelectRecommendedChanges()
    {
        UpdateChangeSelection(operation =>
            operation.Risk == SchemaChangeRisk.NonDestructive);
    }

    /// <summary>
    /// Handlers are detached before the list is cleared, so discarded rows can no longer trigger
    /// selection handling on this view model.
    /// </summary>
    private void ClearChangeOperations()
    {
        foreach (
            SchemaChangeOperationItemViewModel operation
            in ChangeOperations)
        {
            operation.PropertyChanged -= ChangeOperation_OnPropertyChanged;
        }

        ChangeOperations.Clear();
    }

    /// <summary>
    /// Reacts only to IsSelected changes made by the user. It syncs the dependency operations,
    /// refreshes counts and commands, and clears the preview, because a generated script no longer
    /// matches the new selection.
    /// </summary>
    private void ChangeOperation_OnPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SchemaChangeOperationItemViewModel.IsSelected))
        {
            return;
        }

        // Selection writes made by UpdateChangeSelection and by the dependency sync return here.
        // Without this check, the sync's own writes would re-enter the sync on every item.
        if (_isBulkUpdatingChangeSelection)
        {
            return;
        }

        SynchronizeDependencyOperationSelection();
        NotifyChangeSelectionChanged();

        ResetSqlPreview(
            LocalizedMessage.FromKey("SqlPreview.Status.SelectionChanged"));
    }

    /// <summary>
    /// Raises everything derived from the selection count, including the two commands whose
    /// can-execute depends on it.
    /// </summary>
    private void NotifyChangeSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedChangeCount));
        OnPropertyChanged(nameof(ChangePlanWorkflowStatusText));

        ClearChangeSelectionCommand.NotifyCanExecuteChanged();
        GenerateSqlPreviewCommand.NotifyCanExecuteChanged();
    }

    private void ClearChangeSelection()
    {
        UpdateChangeSelection(_ => false);
    }

    /// <summary>
    /// Clears the plan and its rows, then sets plan and preview statuses that tell the user which
    /// earlier step is missing, depending on whether both schemas are loaded.
    /// </summary>
    private void ResetChangePlan()
    {
        ClearChangeOperations();
        ChangePlan = null;
        SelectedChangeOperation = null;
        NotifyChangeSelectionChanged();

        SetChangePlanStatus(
            AreBothSchemasLoaded
                ? "ChangePlan.Status.CompareToCreatePlan"
                : "ChangePlan.Status.LoadSchemasFirst");

        ResetSqlPreview(
            LocalizedMessage.FromKey(
                AreBothSchemasLoaded
                    ? "SqlPreview.Status.CompareFirst"
                    : "SqlPreview.Status.LoadSchemasFirst"));
    }

    /// <summary>
    /// Chooses a format key from two flags: whether any operations were added automatically as
    /// dependencies, and whether any operation needs review or is destructive. Both counts are
    /// always passed, and each format uses what it needs. For example, 5 operations with 2
    /// automatic and no risky ones gives (true, false), the dependencies format with 5 and 2.
    /// </summary>
    private static LocalizedMessage CreateChangePlanStatusMessage(
        SchemaChangePlan plan)
    {
        bool hasDependencyOperations =
            plan.AutomaticallyRequiredOperationCount > 0;

        bool hasDifferentiatedRisk =
            plan.ReviewRequiredCount > 0 ||
            plan.DestructiveCount > 0;

        string key = (hasDependencyOperations, hasDifferentiatedRisk) switch
        {
            (true, true) =>
                "ChangePlan.Status.PlannedWithDependenciesAndRiskFormat",

            (true, false) =>
                "ChangePlan.Status.PlannedWithDependenciesFormat",

            (false, true) =>
                "ChangePlan.Status.PlannedWithRiskFormat",

            _ =>
                "ChangePlan.Status.PlannedFormat"
        };

        return LocalizedMessage.FromKey(
            key,
            plan.OperationCount,
            plan.AutomaticallyRequiredOperationCount);
    }

    public ObservableCollection<SqlGenerationIssueItemViewModel> SqlGenerationIssues { get; }

    public string SqlPreview
    {
        get => _sqlPreview;
        private set
        {
            if (SetProperty(ref _sqlPreview, value))
            {
                OnPropertyChanged(nameof(HasSqlPreview));
                OnPropertyChanged(nameof(SqlWorkflowStatusText));
                CopySqlPreviewCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string SqlPreviewStatusText => _sqlPreviewStatusMessage.Resolve(_localizationService);

    public string ClipboardStatusText => _clipboardStatusMessage.Resolve(_localizationService);

    /// <summary>
    /// The setter raises the SQL workflow text because that text shows this count.
    /// </summary>
    public int GeneratedStatementCount
    {
        get => _generatedStatementCount;
        private set
        {
            if (SetProperty(ref _generatedStatementCount, value))
            {
                OnPropertyChanged(nameof(SqlWorkflowStatusText));
            }
        }
    }

    /// <summary>
    /// The setter raises HasBlockingSqlIssues on change, because that flag is computed from this
    /// count.
    /// </summary>
    public int BlockingSqlIssueCount
    {
        get => _blockingSqlIssueCount;
        private set
        {
            if (SetProperty(ref _blockingSqlIssueCount, value))
            {
                OnPropertyChanged(nameof(HasBlockingSqlIssues));
            }
        }
    }

    /// <summary>
    /// A script that holds only whitespace counts as no preview, so it cannot be copied and the
    /// workflow shows it as not generated.
    /// </summary>
    public bool HasSqlPreview => !string.IsNullOrWhiteSpace(SqlPreview);

    public bool HasSqlGenerationIssues => SqlGenerationIssues.Count > 0;

    public bool HasBlockingSqlIssues => BlockingSqlIssueCount > 0;

    public IRelayCommand GenerateSqlPreviewCommand { get; }

    public IRelayCommand CopySqlPreviewCommand { get; }

    public int DifferentIndexCount => ComparisonResult?.DifferentIndexCount ?? 0;

    private bool CanGenerateSqlPreview()
    {
        return TargetSchema is not null && SelectedChangeCount > 0;
    }

    /// <summary>
    /// Validates the selected operations against the target schema before generating anything. A
    /// selection with conflicts shows its issues and an empty preview, and never reaches the
    /// generator.
    /// </summary>
    private void GenerateSqlPreview()
    {
        if (TargetSchema is null)
        {
            SetSqlPreviewStatus("SqlPreview.Status.TargetNotLoaded");
            return;
        }

        // The selection is materialized once, in the order the operations appear in the plan, so
        // the validator, the generator and the log all see the same set.
        SchemaChangeOperation[] selectedOperations = ChangeOperations
            .Where(operation => operation.IsSelected)
            .Select(operation => operation.Operation)
            .ToArray();

        if (selectedOperations.Length == 0)
        {
            SetSqlPreviewStatus("SqlPreview.Status.NoChangesSelected");
            return;
        }

        try
        {
            _logger.LogInformation(
                "Generating SQL preview. SelectedOperations={SelectedOperationCount}; TargetDatabase={TargetDatabaseName}.",
                selectedOperations.Length,
                TargetSchema.Name);

            SchemaChangeSelectionValidationResult validationResult =
                _schemaChangeSelectionValidator.Validate(
                    TargetSchema,
                    selectedOperations);

            if (!validationResult.IsValid)
            {
                ApplySelectionValidationResult(validationResult);

                _logger.LogWarning(
                    "SQL preview generation blocked by dependency conflicts. Issues={IssueCount}.",
                    validationResult.Issues.Count);

                return;
            }

            // Generation uses the target schema's name together with the same operations that were
            // just validated.
            var result = _schemaChangeSqlGenerator.Generate(
                TargetSchema.Name,
                selectedOperations);

            ApplySqlGenerationResult(result);

            _logger.LogInformation(
                "SQL preview generated. Statements={StatementCount}; Issues={IssueCount}; BlockingIssues={BlockingIssueCount}.",
                result.StatementCount,
                result.Issues.Count,
                BlockingSqlIssueCount);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "SQL preview generation failed unexpectedly.");

            ResetSqlPreview(
                LocalizedMessage.FromKey("SqlPreview.Status.GenerationFailed"));
        }
    }

    /// <summary>
    /// Replaces the issue list and counts, shows the script and clears the old clipboard status.
    /// Blocking issues take priority over an empty script in the status, and the script is still
    /// shown even when blocking issues exist.
    /// </summary>
    private void ApplySqlGenerationResult(
        DBCompare.SqlGeneration.Models.SqlGenerationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        SqlGenerationIssues.Clear();

        foreach (var issue in result.Issues)
        {
            SqlGenerationIssues.Add(new SqlGenerationIssueItemViewModel(
                issue,
                _localizationService));
        }

        OnPropertyChanged(nameof(HasSqlGenerationIssues));

        GeneratedStatementCount = result.StatementCount;

        // This count is taken from the issues themselves, while the status choice below uses the
        // result's HasBlockingIssues flag.
        BlockingSqlIssueCount = result.Issues.Count(issue => issue.IsBlocking);

        SqlPreview = result.Script;
        ClearClipboardStatus();

        if (result.HasBlockingIssues)
        {
            SetSqlPreviewStatus(
                "SqlPreview.Status.GeneratedWithBlockingIssuesFormat",
                result.StatementCount,
                BlockingSqlIssueCount);
            return;
        }

        if (!result.HasStatements)
        {
            SetSqlPreviewStatus("SqlPreview.Status.NoExecutableStatements");
            return;
        }

        SetSqlPreviewStatus(
            "SqlPreview.Status.GeneratedFormat",
            result.StatementCount);
    }

    /// <summary>
    /// The check repeats the command's can-execute rule. The clipboard service reports success or
    /// failure as a boolean, which decides both the log level and the status key.
    /// </summary>
    private void CopySqlPreview()
    {
        if (!HasSqlPreview)
        {
            SetClipboardStatus("Clipboard.Status.NoSqlPreview");
            return;
        }

        bool didCopy = _clipboardService.TrySetText(SqlPreview);

        if (didCopy)
        {
            _logger.LogInformation("SQL preview copied to clipboard.");
        }
        else
        {
            _logger.LogWarning("SQL preview could not be copied to clipboard.");
        }

        SetClipboardStatus(
            didCopy
                ? "Clipboard.Status.SqlCopied"
                : "Clipboard.Status.CopyFailed");
    }

    /// <summary>
    /// Clears the script, both counts, the issue list and the clipboard status together. With no
    /// message given, it falls back to the select-and-generate prompt.
    /// </summary>
    private void ResetSqlPreview(
        LocalizedMessage? statusMessage = null)
    {
        SqlPreview = string.Empty;
        GeneratedStatementCount = 0;
        BlockingSqlIssueCount = 0;

        SqlGenerationIssues.Clear();
        OnPropertyChanged(nameof(HasSqlGenerationIssues));

        ClearClipboardStatus();

        _sqlPreviewStatusMessage =
            statusMessage ??
            LocalizedMessage.FromKey("SqlPreview.Status.SelectAndGenerate");

        OnPropertyChanged(nameof(SqlPreviewStatusText));
    }

    /// <summary>
    /// Applies the predicate to every operation with per-item handling suppressed, then runs the
    /// dependency sync, the notifications and the preview reset once. The finally block clears the
    /// flag even if a predicate or setter throws, so the item handler is not left muted. With 10
    /// operations, this is one sync instead of ten.
    /// </summary>
    private void UpdateChangeSelection(
        Func<SchemaChangeOperationItemViewModel, bool> selectionPredicate)
    {
        ArgumentNullException.ThrowIfNull(selectionPredicate);

        _isBulkUpdatingChangeSelection = true;

        try
        {
            foreach (
                SchemaChangeOperationItemViewModel operation
                in ChangeOperations)
            {
                operation.IsSelected = selectionPredicate(operation);
            }
        }
        finally
        {
            _isBulkUpdatingChangeSelection = false;
        }

        SynchronizeDependencyOperationSelection();
        NotifyChangeSelectionChanged();
        ResetSqlPreview(
            LocalizedMessage.FromKey("SqlPreview.Status.SelectionChanged"));
    }

    public int DifferentTablePropertyCount =>
        ComparisonResult?.DifferentTablePropertyCount ?? 0;

    public int DifferentForeignKeyCount =>
        ComparisonResult?.DifferentForeignKeyCount ?? 0;

    public int AutomaticallyRequiredOperationCount =>
        ChangePlan?.AutomaticallyRequiredOperationCount ?? 0;

    /// <summary>
    /// A dependency operation is selected only when its own table and its dependency target table
    /// both have a selected DropTable operation. Otherwise it is cleared, even if the user
    /// ticked it directly. For example, with tables A and B both selected for dropping, a
    /// dependency on A targeting B is selected; with only A selected, it is cleared.
    /// </summary>
    private void SynchronizeDependencyOperationSelection()
    {
        HashSet<string> selectedDropTables =
            ChangeOperations
                .Where(operation =>
                    operation.Kind == SchemaChangeKind.DropTable &&
                    operation.IsSelected)
                .Select(operation => operation.Operation.TableName)
                .ToHashSet(StringComparer.Ordinal);

        // Writing IsSelected raises the item handler. The flag makes those writes skip the
        // handler, so the sync does not call itself.
        _isBulkUpdatingChangeSelection = true;

        try
        {
            foreach (
                SchemaChangeOperationItemViewModel operation
                in ChangeOperations.Where(item => item.IsDependencyOperation))
            {
                string? dependencyTargetTableName =
                    operation.Operation.DependencyTargetTableName;

                bool shouldBeSelected =
                    selectedDropTables.Contains(
                        operation.Operation.TableName) &&
                    dependencyTargetTableName is not null &&
                    selectedDropTables.Contains(dependencyTargetTableName);

                operation.IsSelected = shouldBeSelected;
            }
        }
        finally
        {
            _isBulkUpdatingChangeSelection = false;
        }
    }

    /// <summary>
    /// Each status setter stores an unresolved message and raises only its own text property.
    /// Resolving happens when the binding reads the property.
    /// </summary>
    private void SetComparisonStatus(string resourceKey, params object?[] arguments)
    {
        _comparisonStatusMessage = LocalizedMessage.FromKey(resourceKey, arguments);
        OnPropertyChanged(nameof(ComparisonStatusText));
    }

    private void SetChangePlanStatus(string resourceKey, params object?[] arguments)
    {
        SetChangePlanStatus(LocalizedMessage.FromKey(resourceKey, arguments));
    }

    private void SetChangePlanStatus(LocalizedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _changePlanStatusMessage = message;
        OnPropertyChanged(nameof(ChangePlanStatusText));
    }

    private void SetSqlPreviewStatus(string resourceKey, params object?[] arguments)
    {
        _sqlPreviewStatusMessage = LocalizedMessage.FromKey(resourceKey, arguments);
        OnPropertyChanged(nameof(SqlPreviewStatusText));
    }

    private void SetClipboardStatus(string resourceKey, params object?[] arguments)
    {
        _clipboardStatusMessage = LocalizedMessage.FromKey(resourceKey, arguments);
        OnPropertyChanged(nameof(ClipboardStatusText));
    }

    /// <summary>
    /// The clipboard status is cleared whenever the preview changes, so an earlier copied message
    /// never describes a different script.
    /// </summary>
    private void ClearClipboardStatus()
    {
        _clipboardStatusMessage = LocalizedMessage.Empty;
        OnPropertyChanged(nameof(ClipboardStatusText));
    }

    /// <summary>
    /// Raises every resolved text, then relocalizes the filter options, all table rows (including
    /// hidden ones), the operations and the issues. Last, it regenerates the SQL script.
    /// </summary>
    private void LocalizationService_OnLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(SourceWorkflowStatusText));
        OnPropertyChanged(nameof(TargetWorkflowStatusText));
        OnPropertyChanged(nameof(ChangePlanWorkflowStatusText));
        OnPropertyChanged(nameof(SqlWorkflowStatusText));

        OnPropertyChanged(nameof(SourceSchemaStatusText));
        OnPropertyChanged(nameof(TargetSchemaStatusText));
        OnPropertyChanged(nameof(ComparisonStatusText));
        OnPropertyChanged(nameof(ChangePlanStatusText));
        OnPropertyChanged(nameof(SqlPreviewStatusText));
        OnPropertyChanged(nameof(ClipboardStatusText));

        foreach (ComparisonStatusFilterOption statusFilter in StatusFilters)
        {
            statusFilter.RefreshLocalization();
        }

        foreach (TableComparisonItemViewModel table in _allTableComparisons)
        {
            table.RefreshLocalization();
        }

        foreach (SchemaChangeOperationItemViewModel operation in ChangeOperations)
        {
            operation.RefreshLocalization();
        }

        foreach (SqlGenerationIssueItemViewModel issue in SqlGenerationIssues)
        {
            issue.RefreshLocalization();
        }

        RefreshGeneratedSqlScriptLocalization();
    }

    /// <summary>
    /// Regenerates only the script text for the current selection and target, so text the generator
    /// writes can follow the new language. Issues, counts and status are left as they were. On
    /// failure it only logs, and the previous script stays visible.
    /// </summary>
    private void RefreshGeneratedSqlScriptLocalization()
    {
        if (!HasSqlPreview || TargetSchema is null)
        {
            return;
        }

        SchemaChangeOperation[] selectedOperations = ChangeOperations
            .Where(operation => operation.IsSelected)
            .Select(operation => operation.Operation)
            .ToArray();

        // The selection can be empty while a preview exists, for example when a language change
        // arrives before a selection change has reset the preview. In that case the shown script
        // is left untouched.
        if (selectedOperations.Length == 0)
        {
            return;
        }

        try
        {
            var result = _schemaChangeSqlGenerator.Generate(
                TargetSchema.Name,
                selectedOperations);

            SqlPreview = result.Script;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Refreshing localized SQL preview failed unexpectedly.");
        }
    }
    
    /// <summary>
    /// Shows validation conflicts through the same issue list the generator uses and counts every
    /// conflict as blocking. The preview and statement count are cleared, so no script is left that
    /// could be copied for a selection that failed validation.
    /// </summary>
    private void ApplySelectionValidationResult(
        SchemaChangeSelectionValidationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        SqlGenerationIssues.Clear();

        foreach (
            SchemaChangeSelectionIssue issue
            in result.Issues)
        {
            SqlGenerationIssues.Add(
                new SqlGenerationIssueItemViewModel(
                    issue,
                    _localizationService));
        }

        OnPropertyChanged(nameof(HasSqlGenerationIssues));

        SqlPreview = string.Empty;
        GeneratedStatementCount = 0;
        BlockingSqlIssueCount = result.Issues.Count;
        ClearClipboardStatus();

        SetSqlPreviewStatus(
            "SqlPreview.Status.DependencyConflictsFormat",
            result.Issues.Count);
    }
}
