/*
 * Opens the settings window modally, with a view model over the shared theme and localization
 * services and the main window as owner when one exists. A new view model is created on every
 * call, so no view model state carries over between openings.
 */
using DBCompare.App.ViewModels;
using DBCompare.App.Views;
using System.Windows;

namespace DBCompare.App.Services;

public sealed class SettingsDialogService : ISettingsDialogService
{
    private readonly IThemeService _themeService;
    private readonly ILocalizationService _localizationService;

    public SettingsDialogService(
        IThemeService themeService,
        ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(themeService);
        ArgumentNullException.ThrowIfNull(localizationService);

        _themeService = themeService;
        _localizationService = localizationService;
    }

    public void ShowSettingsDialog()
    {
        var dialog = new SettingsWindow
        {
            DataContext = new SettingsViewModel(_themeService, _localizationService),
            Owner = Application.Current?.MainWindow
        };

        // Blocks until the window is closed.
        dialog.ShowDialog();
    }
}
