/*
 * Keeps the current UI language, resolves resource strings for it and persists the choice to a
 * JSON file. Initialize applies the saved language without writing it back, while Apply also saves
 * it. Both set the thread UI cultures, republish every string as an application resource and then
 * raise LanguageChanged. Lookups fall back from the chosen culture to the invariant resources and
 * finally to the bracketed key, so a missing string shows up on screen instead of failing. The
 * System choice keeps the captured OS culture when it is German, English or French, and uses en-US
 * otherwise.
 */
using DBCompare.Core.Enums;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.Json;
using System.Windows;

namespace DBCompare.App.Services;

public sealed class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    internal const string ApplicationResourcePrefix = "Localization.";
    internal const string BindingSourceResourceKey = ApplicationResourcePrefix + "BindingSource";
    private static readonly ResourceManager ResourceManager =
        new(
            "DBCompare.App.Resources.Localization.Strings",
            typeof(LocalizationService).Assembly);
    private static readonly string[] ResourceKeys = LoadResourceKeys();
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly CultureInfo _systemUiCulture;
    /// <summary>
    /// Starts as en-US, so lookups made before Initialize still resolve against a defined culture.
    /// </summary>
    private CultureInfo _effectiveCulture = CultureInfo.GetCultureInfo("en-US");

    public LocalizationService()
    {
        // Captured once, before ApplyCore overwrites the thread UI culture, so System keeps
        // referring to the original OS culture.
        _systemUiCulture = CultureInfo.CurrentUICulture;
    }

    public AppLanguage CurrentLanguage { get; private set; }

    /// <summary>
    /// Oeffentlicher String-Indexer fuer WPF-Bindings. Die Werte liegen
    /// zusaetzlich als vorab aufgeloeste Anwendungsressourcen vor.
    /// </summary>
    public string this[string key] => GetString(key);

    public event EventHandler? LanguageChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Initialize()
    {
        ApplyCore(LoadSavedLanguage(), save: false);
    }

    public void Apply(AppLanguage language)
    {
        ApplyCore(language, save: true);
    }

    public string GetString(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // For example, a key missing from both resource sets comes back as the text "[Some.Key]".
        return ResourceManager.GetString(key, _effectiveCulture) ??
               ResourceManager.GetString(key, CultureInfo.InvariantCulture) ??
               $"[{key}]";
    }

    public string Format(string key, params object?[] arguments)
    {
        var format = GetString(key);

        // Arguments are formatted with the chosen language's culture, so numbers follow that
        // language.
        return string.Format(_effectiveCulture, format, arguments);
    }

    /// <summary>
    /// Schluessel der Anwendungsressource, in der ein aufgeloester
    /// Zeichenkettenwert vorliegt.
    /// </summary>
    internal static string CreateApplicationResourceKey(string key) =>
        ApplicationResourcePrefix + key;

    private void ApplyCore(AppLanguage language, bool save)
    {
        CurrentLanguage = language;
        _effectiveCulture = ResolveCulture(language);

        // Sets both the current thread and the default for new threads, so later culture-dependent
        // work on either uses the chosen language.
        Thread.CurrentThread.CurrentUICulture = _effectiveCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _effectiveCulture;

        // Runs before saving and before the event, so LanguageChanged handlers already see the new
        // strings.
        RefreshApplicationResources();

        if (save)
        {
            TrySaveLanguage(language);
        }

        // Raised even when saving failed, since save errors are swallowed.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private CultureInfo ResolveCulture(AppLanguage language)
    {
        return language switch
        {
            AppLanguage.German => CultureInfo.GetCultureInfo("de-DE"),
            AppLanguage.English => CultureInfo.GetCultureInfo("en-US"),
            AppLanguage.French => CultureInfo.GetCultureInfo("fr-FR"),
            _ => ResolveSystemCulture()
        };
    }

    private CultureInfo ResolveSystemCulture()
    {
        // Regional variants of the three supported languages are kept as they are; any other
        // language falls back to en-US.
        return _systemUiCulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "de" => _systemUiCulture,
            "en" => _systemUiCulture,
            "fr" => _systemUiCulture,
            _ => CultureInfo.GetCultureInfo("en-US")
        };
    }

    /// <summary>
    /// Legt alle aufgeloesten String-Werte als Anwendungsressourcen ab und
    /// feuert eine einzige Indexer-Aenderungsmeldung, damit jeder
    /// Binding-Ausdruck den Indexer erneut auswertet.
    /// </summary>
    private void RefreshApplicationResources()
    {
        var application = Application.Current;

        // Without a running WPF application only the culture changes: no resources are published
        // and no indexer notification is raised.
        if (application is null)
        {
            return;
        }

        // Registers the service itself as a resource so XAML can bind to its indexer.
        application.Resources[BindingSourceResourceKey] = this;

        foreach (var key in ResourceKeys)
        {
            application.Resources[CreateApplicationResourceKey(key)] =
                GetString(key);
        }

        // "Item[]" is the property name WPF uses for indexer changes, so this single notification
        // re-evaluates every binding to this[key].
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs("Item[]"));
    }

    private static string[] LoadResourceKeys()
    {
        // The invariant set defines the full list of keys, so a key present only in a
        // culture-specific set is never published as an application resource.
        var resourceSet = ResourceManager.GetResourceSet(
            CultureInfo.InvariantCulture,
            createIfNotExists: true,
            tryParents: true);

        if (resourceSet is null)
        {
            return [];
        }

        var keys = new List<string>();
        var enumerator = resourceSet.GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (enumerator.Key is string key)
            {
                keys.Add(key);
            }
        }

        // Sorted so the publishing order is stable.
        return keys.OrderBy(key => key).ToArray();
    }

    private static AppLanguage LoadSavedLanguage()
    {
        var filePath = ApplicationPaths.LanguageSettingsFilePath;

        try
        {
            if (!File.Exists(filePath))
            {
                // A missing file, an unreadable file and malformed JSON all fall back to System; a
                // null or unknown language name does too, through the failed TryParse.
                return AppLanguage.System;
            }

            var json = File.ReadAllText(filePath);
            var settings = JsonSerializer.Deserialize<LanguageSettings>(json, SerializerOptions);

            return Enum.TryParse<AppLanguage>(settings?.Language, ignoreCase: true, out var language)
                ? language
                : AppLanguage.System;
        }
        catch (IOException)
        {
            return AppLanguage.System;
        }
        catch (UnauthorizedAccessException)
        {
            return AppLanguage.System;
        }
        catch (JsonException)
        {
            return AppLanguage.System;
        }
    }

    private static void TrySaveLanguage(AppLanguage language)
    {
        var filePath = ApplicationPaths.LanguageSettingsFilePath;

        try
        {
            var settingsDirectory = Path.GetDirectoryName(filePath);

            if (!string.IsNullOrWhiteSpace(settingsDirectory))
            {
                // Creates the settings folder on first save, which also makes the later write
                // possible.
                Directory.CreateDirectory(settingsDirectory);
            }

            // Stored by enum name, which LoadSavedLanguage parses back case-insensitively.
            var settings = new LanguageSettings(language.ToString());
            var json = JsonSerializer.Serialize(settings, SerializerOptions);

            File.WriteAllText(filePath, json);
        }
        catch (IOException)
        {
            // Die Sprachumschaltung bleibt auch ohne Speichern aktiv.
        }
        catch (UnauthorizedAccessException)
        {
            // Die Sprachumschaltung bleibt auch ohne Speichern aktiv.
        }
    }

    /// <summary>
    /// Shape of the settings file: a single Language property.
    /// </summary>
    private sealed record LanguageSettings(string? Language);
}
