/*
 * Opens the about dialog modally, with a fresh view model on the shared localization service and
 * the main window as owner when an application is running.
 */
using DBCompare.App.ViewModels;
using DBCompare.App.Views;
using System.Windows;

namespace DBCompare.App.Services;

public sealed class AboutDialogService : IAboutDialogService
{
    private readonly ILocalizationService _localizationService;

    public AboutDialogService(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        _localizationService = localizationService;
    }

    public void ShowAboutDialog()
    {
        var dialog = new AboutDialog
        {
            DataContext = new AboutDialogViewModel(_localizationService),
            Owner = Application.Current?.MainWindow
        };

        // Blocks until the dialog is closed.
        dialog.ShowDialog();
    }
}
