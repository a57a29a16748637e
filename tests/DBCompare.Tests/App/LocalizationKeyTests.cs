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
        var appFolder = Path.Combine(FindRepositoryRoot(), "src", "DBCompare.App");
        var usedKeys = SourceFiles(appFolder, "*.cs")
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"([A-Z][A-Za-z]+(?:\\.[A-Za-z0-9]+)+)\"")
                .Select(match => match.Groups[1].Value))
            .Concat(SourceFiles(appFolder, "*.xaml")
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "Localization\\.([A-Za-z0-9.]+)")
                    .Select(match => match.Groups[1].Value)))
            .Where(key => !key.StartsWith("DBCompare.", StringComparison.Ordinal) && !IsThemeBrush(key))
            .ToHashSet();

        var strings = ResxLocalizationService.Load(culture);

        Assert.True(usedKeys.Count > 200);
        Assert.Empty(usedKeys.Where(key => !strings.ContainsKey(key)).Order());
        Assert.Equal(ResxLocalizationService.Load(string.Empty).Keys.Order(), strings.Keys.Order());
    }

    // The build's bin and obj folders beside the sources hold generated code, not the App's own.
    private static IEnumerable<string> SourceFiles(string folder, string pattern) =>
        Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories)
            .Where(file => Path.GetRelativePath(folder, file).Split(Path.DirectorySeparatorChar)[0] is not ("bin" or "obj"));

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
