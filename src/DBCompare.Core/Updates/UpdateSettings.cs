/*
 * Says where the update manifest is, how the application was distributed and whether update
 * checks are switched on. Load reads them from a JSON file the user of the installed program can
 * edit; a missing file gives settings without a manifest location.
 */
using System.Text.Json;

namespace DBCompare.Core.Updates;

/// <summary>
/// The settings of the update check.
/// </summary>
public sealed class UpdateSettings
{
    /// <summary>
    /// Gets the address of the update manifest; blank when none is configured.
    /// </summary>
    public string? ManifestUrl { get; init; }

    /// <summary>
    /// Gets how the application was distributed.
    /// </summary>
    public DistributionChannel DistributionChannel { get; init; } = DistributionChannel.DirectDownload;

    /// <summary>
    /// Gets a value indicating whether update checks are switched on.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Reads the settings from a JSON file, or returns the defaults when the file does not exist.
    /// </summary>
    /// <param name="filePath">The path of the settings file.</param>
    /// <returns>The settings.</returns>
    public static UpdateSettings Load(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            return new UpdateSettings();
        }

        return JsonSerializer.Deserialize<UpdateSettings>(
                   File.ReadAllText(filePath),
                   UpdateService.JsonOptions)
               ?? new UpdateSettings();
    }
}
