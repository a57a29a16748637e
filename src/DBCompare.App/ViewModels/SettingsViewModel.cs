/*
 * Backs the settings window with two option lists, one for theme and one for language, whose
 * display names come from the localization service. Choosing an option passes its mode or language
 * to the matching service, which applies it. When the language changes, both lists are rebuilt so
 * their names appear in the new language. The entries that match each service's current value are
 * then reselected. The constructor subscribes to LanguageChanged, which ties this instance to the
 * service until Dispose detaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using DBCompare.App.Services;

namespace DBCompare.App.ViewModels;

/// <summary>
/// Provides configurable application settings for the settings window.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly IThemeService _themeService;

    private readonly ILocalizationService _localizationService;

    private ThemeModeOption _selectedThemeOption;

    private LanguageOption _selectedLanguageOption;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
    /// </summary>
    /// <param name="themeService">The service used to store and apply themes.</param>
    /// <param name="localizationService">The service used to load and apply translations.</param>
    public SettingsViewModel(
        IThemeService themeService,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(themeService);
        ArgumentNullException.ThrowIfNull(localizationService);

        _themeService = themeService;
        _localizationService = localizationService;

        // The lists are built before subscribing, so they and their selections are filled in when
        // the window first binds; the event handler only repeats this work.
        RefreshLocalizedOptions();

        _localizationService.LanguageChanged += LocalizationService_OnLanguageChanged;
    }

    /// <summary>
    /// Gets the available theme options.
    /// </summary>
    public IReadOnlyList<ThemeModeOption> ThemeOptions { get; private set; } = [];

    /// <summary>
    /// Gets the available language options.
    /// </summary>
    public IReadOnlyList<LanguageOption> LanguageOptions { get; private set; } = [];

    /// <summary>
    /// Gets or sets the selected theme option.
    /// </summary>
    public ThemeModeOption SelectedThemeOption
    {
        get => _selectedThemeOption;
        set
        {
            // Null values are ignored, so clearing the selection never leaves the field null or
            // calls the service.
            if (value is null)
            {
                return;
            }

            // SetProperty returns false when the new value equals the stored one. Records compare
            // by value, so reselecting an equal option does not apply the theme again.
            if (SetProperty(ref _selectedThemeOption, value))
            {
                _themeService.Apply(value.Mode);
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected language option.
    /// </summary>
    public LanguageOption SelectedLanguageOption
    {
        get => _selectedLanguageOption;
        set
        {
            if (value is null)
            {
                return;
            }

            if (SetProperty(ref _selectedLanguageOption, value))
            {
                _localizationService.Apply(value.Language);
            }
        }
    }

    /// <summary>
    /// Releases subscriptions owned by this view model.
    /// </summary>
    public void Dispose()
    {
        // Without this, the service's event keeps a reference to the view model, which would then
        // stay alive and keep rebuilding its lists after the window is gone.
        _localizationService.LanguageChanged -= LocalizationService_OnLanguageChanged;
    }

    private void LocalizationService_OnLanguageChanged(object? sender, EventArgs e)
    {
        RefreshLocalizedOptions();
    }

    private void RefreshLocalizedOptions()
    {
        // New lists replace the old ones instead of being edited, so a language change produces
        // fresh records with translated names.
        ThemeOptions =
        [
            new ThemeModeOption(
                AppThemeMode.System,
                _localizationService.GetString("Theme.System")),
            new ThemeModeOption(
                AppThemeMode.Light,
                _localizationService.GetString("Theme.Light")),
            new ThemeModeOption(
                AppThemeMode.Dark,
                _localizationService.GetString("Theme.Dark"))
        ];

        // The field is written directly rather than through the setter, so reselecting after a
        // rebuild does not call Apply again. First throws if the theme service reports a mode that
        // is not in the list.
        _selectedThemeOption = ThemeOptions.First(option =>
            option.Mode == _themeService.CurrentMode);

        LanguageOptions =
        [
            new LanguageOption(
                AppLanguage.System,
                _localizationService.GetString("Language.System")),
            new LanguageOption(
                AppLanguage.German,
                _localizationService.GetString("Language.German")),
            new LanguageOption(
                AppLanguage.English,
                _localizationService.GetString("Language.English")),
            new LanguageOption(
                AppLanguage.French,
                _localizationService.GetString("Language.French"))
        ];

        _selectedLanguageOption = LanguageOptions.First(option =>
            option.Language == _localizationService.CurrentLanguage);

        // Notifications are raised only after both fields are set, so a bound selector sees the
        // new list first and then a selection that is one of its items.
        OnPropertyChanged(nameof(ThemeOptions));
        OnPropertyChanged(nameof(SelectedThemeOption));
        OnPropertyChanged(nameof(LanguageOptions));
        OnPropertyChanged(nameof(SelectedLanguageOption));
    }
}

/// <summary>
/// Represents a configurable theme option.
/// </summary>
public sealed record ThemeModeOption(
    AppThemeMode Mode,
    string DisplayName);
