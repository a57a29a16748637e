/*
 * Builds the per-user storage paths for theme settings, window placement, language choice and
 * logs. All of them sit in one two-level folder under the local application data directory. Paths
 * are recomputed on every access, and nothing here creates the folders, so writers such as the
 * language saver create the directory themselves.
 */
namespace DBCompare.App.Services;

internal static class ApplicationPaths
{
    private const string SettingsDirectoryName = "Velnetor Studio";
    private const string ApplicationDirectoryName = "SchemaWerk";

    public static string ThemeSettingsFilePath
        => Path.Combine(SettingsDirectoryPath, "settings.json");

    public static string WindowPlacementFilePath
        => Path.Combine(SettingsDirectoryPath, "window-placement.json");

    public static string LanguageSettingsFilePath
        => Path.Combine(SettingsDirectoryPath, "language-settings.json");

    public static string LogDirectoryPath
        => Path.Combine(SettingsDirectoryPath, "Logs");

    public static string SettingsDirectoryPath
    {
        get
        {
            var localApplicationData =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return Path.Combine(
                localApplicationData,
                SettingsDirectoryName,
                ApplicationDirectoryName);
        }
    }
}
