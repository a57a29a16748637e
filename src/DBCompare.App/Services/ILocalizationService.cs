/*
 * Contract for the display language, with a change event and lookup or formatting of strings by
 * key.
 */
namespace DBCompare.App.Services;

public interface ILocalizationService
{
    AppLanguage CurrentLanguage { get; }

    event EventHandler? LanguageChanged;

    void Initialize();

    void Apply(AppLanguage language);

    string GetString(string key);

    string Format(string key, params object?[] arguments);
}
