/*
 * Holds the outcome of one update check: its status, how the application was distributed, the
 * versions where they are known, the links from the manifest, and for failures a diagnostic
 * message and the exception.
 */
namespace DBCompare.Core.Updates;

/// <summary>
/// The result of an update check.
/// </summary>
public sealed class UpdateCheckResult
{
    /// <summary>
    /// Gets the outcome of the check.
    /// </summary>
    public UpdateCheckStatus Status { get; init; }

    /// <summary>
    /// Gets how the application was distributed.
    /// </summary>
    public DistributionChannel DistributionChannel { get; init; }

    /// <summary>
    /// Gets the running version, where known.
    /// </summary>
    public string? CurrentVersion { get; init; }

    /// <summary>
    /// Gets the latest published version, where known.
    /// </summary>
    public string? LatestVersion { get; init; }

    /// <summary>
    /// Gets the download address of the latest version.
    /// </summary>
    public string? DownloadUrl { get; init; }

    /// <summary>
    /// Gets the address of the release notes.
    /// </summary>
    public string? ReleaseNotesUrl { get; init; }

    /// <summary>
    /// Gets a technical message for the log when the check did not complete.
    /// </summary>
    public string? DiagnosticMessage { get; init; }

    /// <summary>
    /// Gets the exception that made the check fail, if any.
    /// </summary>
    public Exception? Exception { get; init; }

    /// <summary>
    /// Gets a value indicating whether the check ended in an error.
    /// </summary>
    public bool IsError =>
        Status is UpdateCheckStatus.Failed
            or UpdateCheckStatus.InvalidManifest
            or UpdateCheckStatus.InvalidCurrentVersion;

    /// <summary>
    /// Gets a value indicating whether a newer version can be installed.
    /// </summary>
    public bool IsUpdateAvailable =>
        Status is UpdateCheckStatus.UpdateAvailable or UpdateCheckStatus.UpdateRequired;
}
