/*
 * Turns an update-check result into the texts of the update window: a title and description chosen
 * by check status, a version line, a close-button label, and flags for whether download and
 * release-notes links exist. Each text is looked up through the localization service every time
 * its property is read, and the class raises no change notifications.
 */
using System;

using DBCompare.App.Services;
using DBCompare.Core.Updates;

namespace DBCompare.App.ViewModels.Updates;

/// <summary>
/// Represents update information shown in the update-available window.
/// </summary>
public sealed class UpdateAvailableViewModel
{
    /// <summary>
    /// The service is kept rather than used once, because texts are resolved on each property read.
    /// </summary>
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateAvailableViewModel"/> class.
    /// </summary>
    /// <param name="update">The update information.</param>
    /// <param name="localizationService">The service used to resolve localized strings.</param>
    public UpdateAvailableViewModel(
        UpdateCheckResult update,
        ILocalizationService localizationService)
    {
        // Both arguments are required, since every computed property dereferences them on each
        // read.
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(localizationService);

        // The result is kept whole because every text reads from it. When LatestVersion is blank,
        // only the current version is formatted. When IsUpdateAvailable is true, CloseButtonText
        // switches to the later label.
        Update = update;
        _localizationService = localizationService;
    }

    /// <summary>
    /// Gets the update information.
    /// </summary>
    public UpdateCheckResult Update { get; }

    /// <summary>
    /// Gets the localized title of the update window.
    /// </summary>
    public string Title =>
        _localizationService.GetString(TitleResourceKey);

    /// <summary>
    /// Gets the localized description shown below the title.
    /// </summary>
    public string Description =>
        _localizationService.GetString(DescriptionResourceKey);

    /// <summary>
    /// Gets the localized version text.
    /// </summary>
    public string VersionText =>
        string.IsNullOrWhiteSpace(Update.LatestVersion)
            ? _localizationService.Format("Update.CurrentVersionFormat", Update.CurrentVersion)
            : _localizationService.Format("Update.VersionFormat", Update.CurrentVersion, Update.LatestVersion);

    /// <summary>
    /// Gets the localized text of the close button.
    /// </summary>
    public string CloseButtonText =>
        _localizationService.GetString(
            Update.IsUpdateAvailable
                ? "Update.LaterButton"
                : "Update.CloseButton");

    /// <summary>
    /// Gets a value indicating whether a download URL is available.
    /// </summary>
    public bool HasDownloadUrl =>
        !string.IsNullOrWhiteSpace(Update.DownloadUrl);

    /// <summary>
    /// Gets a value indicating whether release notes are available.
    /// </summary>
    public bool HasReleaseNotesUrl =>
        !string.IsNullOrWhiteSpace(Update.ReleaseNotesUrl);

    /// <summary>
    /// The title key is picked from the status; any status without its own arm falls back to the
    /// generic message-box title key.
    /// </summary>
    private string TitleResourceKey =>
        Update.Status switch
        {
            UpdateCheckStatus.UpdateRequired =>
                "Update.RequiredTitle",

            UpdateCheckStatus.UpdateAvailable =>
                "Update.AvailableTitle",

            UpdateCheckStatus.InvalidManifest =>
                "Update.InvalidManifestTitle",

            UpdateCheckStatus.InvalidCurrentVersion =>
                "Update.InvalidCurrentVersionTitle",

            UpdateCheckStatus.Failed =>
                "Update.FailedTitle",

            _ =>
                "Update.MessageBoxTitle"
        };

    /// <summary>
    /// This mirrors the title switch arm for arm, so each status gets a matching title and
    /// description; the fallback here uses the unknown-status key instead.
    /// </summary>
    private string DescriptionResourceKey =>
        Update.Status switch
        {
            UpdateCheckStatus.UpdateRequired =>
                "Update.RequiredDescription",

            UpdateCheckStatus.UpdateAvailable =>
                "Update.AvailableDescription",

            UpdateCheckStatus.InvalidManifest =>
                "Update.InvalidManifestDescription",

            UpdateCheckStatus.InvalidCurrentVersion =>
                "Update.InvalidCurrentVersionDescription",

            UpdateCheckStatus.Failed =>
                "Update.FailedDescription",

            _ =>
                "Update.Status.Unknown"
        };
}
