/*
 * Checks for updates: unless the settings switch checks off or hand them to a store or to
 * enterprise management, it fetches the JSON manifest and compares the running version with the
 * manifest's latest and minimum supported versions. Every outcome is an UpdateCheckResult; only
 * cancellation through the token throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DBCompare.Core.Updates;

/// <summary>
/// Checks a JSON update manifest over HTTP.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IAppVersionProvider _appVersionProvider;
    private readonly HttpClient _httpClient;
    private readonly UpdateSettings _settings;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateService"/> class.
    /// </summary>
    /// <param name="appVersionProvider">Supplies the running version.</param>
    /// <param name="httpClient">Fetches the manifest.</param>
    /// <param name="settings">The update settings.</param>
    public UpdateService(
        IAppVersionProvider appVersionProvider,
        HttpClient httpClient,
        UpdateSettings settings)
    {
        ArgumentNullException.ThrowIfNull(appVersionProvider);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(settings);

        _appVersionProvider = appVersionProvider;
        _httpClient = httpClient;
        _settings = settings;
    }

    /// <inheritdoc />
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        var channel = _settings.DistributionChannel;
        var currentVersionText = _appVersionProvider.GetCurrentVersion();

        var status = !_settings.IsEnabled ? UpdateCheckStatus.Disabled
            : channel == DistributionChannel.MicrosoftStore ? UpdateCheckStatus.DelegatedToStore
            : channel == DistributionChannel.EnterpriseManaged ? UpdateCheckStatus.DelegatedToEnterprise
            : string.IsNullOrWhiteSpace(_settings.ManifestUrl) ? UpdateCheckStatus.NoManifestConfigured
            : !Version.TryParse(currentVersionText, out _) ? UpdateCheckStatus.InvalidCurrentVersion
            : UpdateCheckStatus.Unknown;

        if (status != UpdateCheckStatus.Unknown)
        {
            return new UpdateCheckResult
            {
                Status = status,
                DistributionChannel = channel,
                CurrentVersion = currentVersionText
            };
        }

        var currentVersion = Version.Parse(currentVersionText);
        string manifestJson;
        try
        {
            manifestJson = await _httpClient.GetStringAsync(_settings.ManifestUrl, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                          && !cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Failed,
                DistributionChannel = channel,
                CurrentVersion = currentVersionText,
                DiagnosticMessage = $"The update manifest could not be fetched from {_settings.ManifestUrl}: {exception.Message}",
                Exception = exception
            };
        }

        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, JsonOptions);
        }
        catch (JsonException exception)
        {
            return InvalidManifest(channel, currentVersionText, exception.Message, exception);
        }

        Version? minimumVersion = null;
        if (manifest is null ||
            !Version.TryParse(manifest.LatestVersion, out var latestVersion) ||
            string.IsNullOrWhiteSpace(manifest.DownloadUrl) ||
            (manifest.MinimumSupportedVersion is not null &&
             !Version.TryParse(manifest.MinimumSupportedVersion, out minimumVersion)))
        {
            return InvalidManifest(
                channel,
                currentVersionText,
                "The update manifest lacks a valid latest version, minimum version or download URL.",
                null);
        }

        return new UpdateCheckResult
        {
            Status = currentVersion < minimumVersion ? UpdateCheckStatus.UpdateRequired
                : currentVersion < latestVersion ? UpdateCheckStatus.UpdateAvailable
                : UpdateCheckStatus.UpToDate,
            DistributionChannel = channel,
            CurrentVersion = currentVersionText,
            LatestVersion = manifest.LatestVersion,
            DownloadUrl = manifest.DownloadUrl,
            ReleaseNotesUrl = manifest.ReleaseNotesUrl
        };
    }

    private static UpdateCheckResult InvalidManifest(
        DistributionChannel channel,
        string currentVersion,
        string diagnosticMessage,
        Exception? exception)
    {
        return new UpdateCheckResult
        {
            Status = UpdateCheckStatus.InvalidManifest,
            DistributionChannel = channel,
            CurrentVersion = currentVersion,
            DiagnosticMessage = diagnosticMessage,
            Exception = exception
        };
    }

    /// <summary>
    /// The update manifest as the maker publishes it.
    /// </summary>
    private sealed record UpdateManifest(
        string? LatestVersion,
        string? MinimumSupportedVersion,
        string? DownloadUrl,
        string? ReleaseNotesUrl);
}
