/*
 * Holds the editable connection fields for one side of the comparison, validates them into
 * settings, tests the server and lists its databases. Every field setter except the database
 * choice calls ResetConnectionState, which bumps a revision counter, clears the database list and
 * drops the verified flag. The async test records the revision when it starts and drops its result
 * if the revision changed during an await. Settings for a database are handed out only after a
 * successful test and a selection. The status is stored as a LocalizedMessage rather than a
 * string, so it can be resolved again in a new language.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DBCompare.App.Services;
using DBCompare.Providers.Abstractions.Enums;
using DBCompare.Providers.Abstractions.Exceptions;
using DBCompare.Providers.Abstractions.Models;
using DBCompare.Providers.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace DBCompare.App.ViewModels;

/// <summary>Maintains connection state for one comparison side.</summary>
public sealed class DatabaseConnectionViewModel : ObservableObject
{
    private readonly IDatabaseConnectionTester _connectionTester;
    private readonly IDatabaseCatalogReader _databaseCatalogReader;
    private readonly IFileDialogService _fileDialogService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger<DatabaseConnectionViewModel> _logger;
    /// <summary>
    /// Resource key for the panel title. It is also written to every log entry to tell the two
    /// sides apart.
    /// </summary>
    private readonly string _titleResourceKey;

    private DatabaseSslModeOption _selectedSslMode;
    private string? _selectedDatabase;
    private string? _serverVersion;
    private bool _isConnectionVerified;
    /// <summary>
    /// Incremented on every settings edit. An in-flight test compares it with the value it recorded
    /// at start to detect that its result is stale.
    /// </summary>
    private int _connectionRevision;
    private string _host = "localhost";
    private string _portText = "3306";
    private string _userName = string.Empty;
    private string _password = string.Empty;
    private string _connectionTimeoutText = "15";
    private string _sslCaFilePath = string.Empty;
    private LocalizedMessage _statusMessage = LocalizedMessage.FromKey("Connection.Status.NotTested");

    public DatabaseConnectionViewModel(
        string titleResourceKey,
        IDatabaseConnectionTester connectionTester,
        IDatabaseCatalogReader databaseCatalogReader,
        IFileDialogService fileDialogService,
        ILocalizationService localizationService,
        ILogger<DatabaseConnectionViewModel> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(titleResourceKey);
        ArgumentNullException.ThrowIfNull(connectionTester);
        ArgumentNullException.ThrowIfNull(databaseCatalogReader);
        ArgumentNullException.ThrowIfNull(fileDialogService);
        ArgumentNullException.ThrowIfNull(localizationService);
        ArgumentNullException.ThrowIfNull(logger);

        _titleResourceKey = titleResourceKey;
        _connectionTester = connectionTester;
        _databaseCatalogReader = databaseCatalogReader;
        _fileDialogService = fileDialogService;
        _localizationService = localizationService;
        _logger = logger;
        AvailableDatabases = new ObservableCollection<string>();
        // Entries appear in this order. The Preferred entry must be present, because Single below
        // throws otherwise.
        SslModes =
        [
            new DatabaseSslModeOption(DatabaseSslMode.Disabled, "Connection.SslMode.Disabled", localizationService),
            new DatabaseSslModeOption(DatabaseSslMode.Preferred, "Connection.SslMode.Preferred", localizationService),
            new DatabaseSslModeOption(DatabaseSslMode.Required, "Connection.SslMode.Required", localizationService),
            new DatabaseSslModeOption(DatabaseSslMode.VerifyCa, "Connection.SslMode.VerifyCa", localizationService),
            new DatabaseSslModeOption(DatabaseSslMode.VerifyFull, "Connection.SslMode.VerifyFull", localizationService)
        ];
        // Assigns the field directly, so the setter's null check, notifications and reset do not
        // run during construction.
        _selectedSslMode = SslModes.Single(option => option.Value == DatabaseSslMode.Preferred);
        // The command supplies its own cancellation token to TestConnectionAsync, and cancelling
        // the command signals that token.
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync);
        SelectCaFileCommand = new RelayCommand(SelectCaFile);

        // Lets the title, status and SSL mode names re-render when the language changes.
        _localizationService.LanguageChanged += LocalizationService_OnLanguageChanged;
    }

    /// <summary>Gets the localized title of the connection panel.</summary>
    public string Title => _localizationService.GetString(_titleResourceKey);
    public IReadOnlyList<DatabaseSslModeOption> SslModes { get; }
    public ObservableCollection<string> AvailableDatabases { get; }

    public string Host
    {
        get => _host;
        set
        {
            // SetProperty returns false for an equal value, so typing the same host again keeps
            // the verified state and the database list.
            if (SetProperty(ref _host, value))
            {
                ResetConnectionState();
            }
        }
    }

    public string PortText
    {
        get => _portText;
        set
        {
            if (SetProperty(ref _portText, value))
            {
                ResetConnectionState();
            }
        }
    }

    public string UserName
    {
        get => _userName;
        set
        {
            if (SetProperty(ref _userName, value))
            {
                ResetConnectionState();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                ResetConnectionState();
            }
        }
    }

    public string ConnectionTimeoutText
    {
        get => _connectionTimeoutText;
        set
        {
            if (SetProperty(ref _connectionTimeoutText, value))
            {
                ResetConnectionState();
            }
        }
    }

    public DatabaseSslModeOption SelectedSslMode
    {
        get => _selectedSslMode;
        set
        {
            // Null is rejected because IsCaFileSelectionEnabled and settings creation read Value
            // without checking.
            ArgumentNullException.ThrowIfNull(value);

            if (SetProperty(ref _selectedSslMode, value))
            {
                // Raised by hand because IsCaFileSelectionEnabled is computed from this property
                // and has no field of its own.
                OnPropertyChanged(nameof(IsCaFileSelectionEnabled));
                ResetConnectionState();
            }
        }
    }

    public string SslCaFilePath
    {
        get => _sslCaFilePath;
        set
        {
            if (SetProperty(ref _sslCaFilePath, value))
            {
                ResetConnectionState();
            }
        }
    }

    public string? SelectedDatabase
    {
        get => _selectedDatabase;
        // Changing the chosen database does not reset verification; it only picks among the names
        // already listed.
        set => SetProperty(ref _selectedDatabase, value);
    }

    /// <summary>
    /// Only the two verifying modes enable CA file selection. A path that was already entered is
    /// still validated and passed on whatever the mode.
    /// </summary>
    public bool IsCaFileSelectionEnabled => SelectedSslMode.Value is DatabaseSslMode.VerifyCa or DatabaseSslMode.VerifyFull;
    /// <summary>
    /// Computed from the collection, so every code path that changes AvailableDatabases raises this
    /// notification by hand.
    /// </summary>
    public bool HasAvailableDatabases => AvailableDatabases.Count > 0;

    public bool IsConnectionVerified
    {
        get => _isConnectionVerified;
        private set => SetProperty(ref _isConnectionVerified, value);
    }

    /// <summary>
    /// Resolved against the current language on every read.
    /// </summary>
    public string StatusText => _statusMessage.Resolve(_localizationService);

    public string? ServerVersion
    {
        get => _serverVersion;
        private set => SetProperty(ref _serverVersion, value);
    }

    public IAsyncRelayCommand TestConnectionCommand { get; }
    public IRelayCommand SelectCaFileCommand { get; }

    /// <summary>
    /// Requires a successful test and a non-blank selection, then reruns full field validation with
    /// the chosen database name. When it returns false, validationMessage holds localized text and
    /// settings is null.
    /// </summary>
    public bool TryCreateSelectedDatabaseConnectionSettings(out DatabaseConnectionSettings? settings, out string validationMessage)
    {
        settings = null;
        validationMessage = string.Empty;

        if (!IsConnectionVerified)
        {
            validationMessage = _localizationService.GetString("Connection.Validation.TestFirst");
            return false;
        }

        if (string.IsNullOrWhiteSpace(SelectedDatabase))
        {
            validationMessage = _localizationService.GetString("Connection.Validation.SelectDatabase");
            return false;
        }

        // Validation runs again against the current fields, including the File.Exists check on the
        // CA path.
        return TryCreateConnectionSettings(SelectedDatabase, out settings, out validationMessage);
    }

    private void SelectCaFile()
    {
        // Passes the current path in. A null or blank result leaves the path and the verification
        // state unchanged.
        var selectedFilePath = _fileDialogService.SelectCaCertificateFile(SslCaFilePath);

        if (!string.IsNullOrWhiteSpace(selectedFilePath))
        {
            SslCaFilePath = selectedFilePath;
        }
    }

    private async Task TestConnectionAsync(CancellationToken cancellationToken)
    {
        // Invalid fields end the test before any network call. The already localized validation
        // text is stored through SetRawStatus.
        if (!TryCreateConnectionSettings(databaseName: null, out var settings, out var validationMessage))
        {
            ClearDatabaseSelection();
            IsConnectionVerified = false;
            ServerVersion = null;
            SetRawStatus(validationMessage);
            return;
        }

        // Recorded before the clears below. Those clears leave the revision alone, so only field
        // edits made during the awaits mark this run as stale.
        var revisionAtStart = _connectionRevision;
        ClearDatabaseSelection();
        IsConnectionVerified = false;
        ServerVersion = null;
        SetStatus("Connection.Status.Testing");

        try
        {
            // Logs host, port and SSL mode only; the user name and password are not passed to the
            // logger.
            _logger.LogInformation(
                "Testing database connection for {ConnectionTitle}. Host={Host}; Port={Port}; SslMode={SslMode}.",
                _titleResourceKey,
                settings!.Host,
                settings.Port,
                settings.SslMode);

            var testResult = await _connectionTester.TestConnectionAsync(settings, cancellationToken);

            // An edit during the await has already reset the state and status, so the stale result
            // is dropped without touching anything.
            if (revisionAtStart != _connectionRevision)
            {
                return;
            }

            // Set before the success check, so a server version reported with a failed test is
            // still shown.
            ServerVersion = testResult.ServerVersion;

            if (!testResult.IsSuccessful)
            {
                _logger.LogWarning(
                    "Connection test failed for {ConnectionTitle}: {Message}",
                    _titleResourceKey,
                    testResult.Message);

                SetRawStatus(testResult.Message);
                return;
            }

            // Set before the catalog is read, so a catalog failure below leaves the connection
            // verified with an empty list.
            IsConnectionVerified = true;
            SetStatus("Connection.Status.LoadingDatabases");

            // Uses the same settings, whose database name is null.
            var databaseNames = await _databaseCatalogReader.GetDatabaseNamesAsync(settings, cancellationToken);

            if (revisionAtStart != _connectionRevision)
            {
                return;
            }

            foreach (var databaseName in databaseNames)
            {
                AvailableDatabases.Add(databaseName);
            }

            OnPropertyChanged(nameof(HasAvailableDatabases));

            // A single database is selected automatically. With none or several, the user must
            // choose.
            if (AvailableDatabases.Count == 1)
            {
                SelectedDatabase = AvailableDatabases[0];
            }

            // The count picks the message. For example, 5 databases give the many-databases format
            // key with 5 as its argument.
            SetStatus(CreateSuccessfulStatusMessage(AvailableDatabases.Count));

            _logger.LogInformation(
                "Connection test completed for {ConnectionTitle}. Databases={DatabaseCount}.",
                _titleResourceKey,
                AvailableDatabases.Count);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter limits this handler to cancellation through the command's token. An
            // OperationCanceledException from any other source falls through to the general
            // handler and shows the unexpected-error status.
            _logger.LogInformation("Connection test cancelled for {ConnectionTitle}.", _titleResourceKey);

            if (revisionAtStart == _connectionRevision)
            {
                SetStatus("Connection.Status.TestCancelled");
            }
        }
        catch (DatabaseOperationException exception)
        {
            _logger.LogWarning(
                exception,
                "Database catalog loading failed for {ConnectionTitle}.",
                _titleResourceKey);

            // Provider failures show their own message as raw text, and IsConnectionVerified keeps
            // whatever value it had. After an edit the settings-changed status stays.
            if (revisionAtStart == _connectionRevision)
            {
                SetRawStatus(exception.Message);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Unexpected connection test failure for {ConnectionTitle}.",
                _titleResourceKey);

            // Shows a generic localized status, unless an edit made the run stale; the exception
            // details go only to the log.
            if (revisionAtStart == _connectionRevision)
            {
                SetStatus("Connection.Status.UnexpectedError");
            }
        }
    }

    /// <summary>
    /// Checks the fields in a fixed order and reports only the first failure: host, port, user,
    /// timeout, then CA file. Password may be empty, and host and user are passed on untrimmed. For
    /// example, PortText "70000" parses but exceeds 65535, and "abc" fails to parse; both give the
    /// port-range message.
    /// </summary>
    private bool TryCreateConnectionSettings(
        string? databaseName,
        out DatabaseConnectionSettings? settings,
        out string validationMessage)
    {
        settings = null;
        validationMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(Host))
        {
            validationMessage = _localizationService.GetString("Connection.Validation.HostRequired");
            return false;
        }

        if (!int.TryParse(PortText, out var port) || port is < 1 or > 65535)
        {
            validationMessage = _localizationService.GetString("Connection.Validation.PortRange");
            return false;
        }

        if (string.IsNullOrWhiteSpace(UserName))
        {
            validationMessage = _localizationService.GetString("Connection.Validation.UserRequired");
            return false;
        }

        // Only a lower bound is enforced: "0" and "-5" fail, while any positive int passes.
        if (!int.TryParse(ConnectionTimeoutText, out var connectionTimeoutSeconds) || connectionTimeoutSeconds < 1)
        {
            validationMessage = _localizationService.GetString("Connection.Validation.TimeoutMinimum");
            return false;
        }

        // A blank path skips the check. A non-blank path must name a file that exists when
        // validation runs.
        if (!string.IsNullOrWhiteSpace(SslCaFilePath) && !File.Exists(SslCaFilePath))
        {
            validationMessage = _localizationService.GetString("Connection.Validation.CaFileMissing");
            return false;
        }

        settings = new DatabaseConnectionSettings(
            Host,
            UserName,
            Password,
            port,
            databaseName,
            SelectedSslMode.Value,
            SslCaFilePath,
            connectionTimeoutSeconds);

        return true;
    }

    private void ResetConnectionState()
    {
        // Incremented first, so any running test sees itself as stale at its next revision check.
        _connectionRevision++;
        ClearDatabaseSelection();
        IsConnectionVerified = false;
        ServerVersion = null;
        SetStatus("Connection.Status.SettingsChanged");
    }

    private void ClearDatabaseSelection()
    {
        SelectedDatabase = null;
        AvailableDatabases.Clear();
        OnPropertyChanged(nameof(HasAvailableDatabases));
    }

    /// <summary>
    /// Only the many-databases case passes the count as a format argument; zero and one use fixed
    /// keys.
    /// </summary>
    private static LocalizedMessage CreateSuccessfulStatusMessage(int databaseCount)
        => databaseCount switch
        {
            0 => LocalizedMessage.FromKey("Connection.Status.SuccessNoDatabases"),
            1 => LocalizedMessage.FromKey("Connection.Status.SuccessOneDatabase"),
            _ => LocalizedMessage.FromKey("Connection.Status.SuccessManyDatabasesFormat", databaseCount)
        };

    private void SetStatus(string resourceKey, params object?[] arguments)
        => SetStatus(LocalizedMessage.FromKey(resourceKey, arguments));

    /// <summary>
    /// Stores the message rather than resolved text, so StatusText resolves it again after a
    /// language change.
    /// </summary>
    private void SetStatus(LocalizedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _statusMessage = message;
        OnPropertyChanged(nameof(StatusText));
    }

    private void SetRawStatus(string text) => SetStatus(LocalizedMessage.FromRaw(text));

    /// <summary>
    /// Title and StatusText are computed on read, so raising their notifications makes bindings
    /// fetch text in the new language. Each SSL option raises its own DisplayName notification.
    /// </summary>
    private void LocalizationService_OnLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(StatusText));

        foreach (var sslModeOption in SslModes)
        {
            sslModeOption.RefreshLocalization();
        }
    }
}
