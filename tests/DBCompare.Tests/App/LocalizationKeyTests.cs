/*
 * Every resource key that the App's code and views use stands in the English, German and French
 * string sets; a missing key would show as [Key] on screen.
 */
using System.Text.RegularExpressions;

namespace DBCompare.Tests.App;

public sealed class LocalizationKeyTests
{
    [Theory]
    [InlineData("")]
    [InlineData(".de")]
    [InlineData(".fr")]
    public void EveryUsedKey_StandsInTheStringSet(string culture)
    {
        var appFolder = Path.Combine(FindRepositoryRoot(), "003_DBCompareApp", "src");
        var usedKeys = Directory.EnumerateFiles(appFolder, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"([A-Z][A-Za-z]+(?:\\.[A-Za-z0-9]+)+)\"")
                .Select(match => match.Groups[1].Value))
            .Concat(Directory.EnumerateFiles(appFolder, "*.xaml", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "Localization\\.([A-Za-z0-9.]+)")
                    .Select(match => match.Groups[1].Value)))
            .Where(key => !key.StartsWith("DBCompare.", StringComparison.Ordinal) && !IsThemeBrush(key))
            .ToHashSet();

        var strings = ResxLocalizationService.Load(culture);

        Assert.True(usedKeys.Count > 200);
        Assert.Empty(usedKeys.Where(key => !strings.ContainsKey(key)).Order());
        Assert.Equal(ResxLocalizationService.Load(string.Empty).Keys.Order(), strings.Keys.Order());
    }

    private static bool IsThemeBrush(string key) =>
        key.StartsWith("Theme.", StringComparison.Ordinal) && key is not ("Theme.System" or "Theme.Light" or "Theme.Dark");

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "DBCompare.sln")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }
}
