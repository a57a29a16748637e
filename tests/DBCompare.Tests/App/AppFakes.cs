/*
 * Test-only stand-ins for the App's WPF services: a localization service that reads the App's
 * Strings*.resx files, a clipboard that keeps the text, and dialogs that record their calls.
 */
using System.Globalization;
using System.Xml.Linq;
using DBCompare.App.Services;
using DBCompare.App.Services.Updates;
using DBCompare.Core.Updates;

namespace DBCompare.Tests.App;

/// <summary>
/// The English set is read at construction, so GetString works before any Apply call; Initialize
/// has nothing to do here.
/// </summary>
internal sealed class ResxLocalizationService : ILocalizationService
{
    private IReadOnlyDictionary<string, string> _strings = Load(string.Empty);

    public AppLanguage CurrentLanguage { get; private set; } = AppLanguage.English;

    public event EventHandler? LanguageChanged;

    /// <summary>
    /// An empty culture reads Strings.resx beside the test binaries, ".de" reads Strings.de.resx. A
    /// missing file makes XDocument.Load throw, and a duplicate name attribute makes ToDictionary
    /// throw.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Load(string culture) =>
        XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Strings", $"Strings{culture}.resx"))
            .Root!.Elements("data")
            .ToDictionary(data => (string)data.Attribute("name")!, data => (string)data.Element("value")!);

    public void Initialize()
    {
    }

    public void Apply(AppLanguage language)
    {
        CurrentLanguage = language;
        // Any language other than German or French falls back to the English file; the event fires
        // after the new set is in place, so handlers already read the new texts.
        _strings = Load(language switch { AppLanguage.German => ".de", AppLanguage.French => ".fr", _ => string.Empty });
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing key comes back in brackets, so "Foo.Bar" gives "[Foo.Bar]" instead of an
    /// exception.
    /// </summary>
    public string GetString(string key) => _strings.TryGetValue(key, out var value) ? value : $"[{key}]";

    public string Format(string key, params object?[] arguments) =>
        string.Format(CultureInfo.InvariantCulture, GetString(key), arguments);
}

internal sealed class FakeClipboardService : IClipboardService
{
    public string? Text { get; private set; }

    /// <summary>
    /// Keeps even null or empty text, but reports success only for non-empty text.
    /// </summary>
    public bool TrySetText(string? text)
    {
        Text = text;
        return !string.IsNullOrEmpty(text);
    }
}

internal sealed class FakeDialogs : IFileDialogService, ISettingsDialogService, IAboutDialogService, IUpdateDialogService
{
    /// <summary>
    /// Each dialog call adds a tag in call order; the update call adds "update:" followed by the
    /// status.
    /// </summary>
    public List<string> Calls { get; } = [];

    public string? SelectCaCertificateFile(string? currentFilePath = null)
    {
        Calls.Add("ca");
        // Returns null, as when no file is chosen.
        return null;
    }

    public void ShowSettingsDialog() => Calls.Add("settings");

    public void ShowAboutDialog() => Calls.Add("about");

    public void ShowUpdateCheckResult(UpdateCheckResult result) => Calls.Add("update:" + result.Status);
}
