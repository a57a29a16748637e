/*
 * Shows the result of an update check in the update window, modally and owned by the main window.
 */
using System.Windows;
using DBCompare.App.ViewModels.Updates;
using DBCompare.App.Views;
using DBCompare.Core.Updates;

namespace DBCompare.App.Services.Updates;

public sealed class UpdateDialogService : IUpdateDialogService
{
    private readonly ILocalizationService _localizationService;

    public UpdateDialogService(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        _localizationService = localizationService;
    }

    public void ShowUpdateCheckResult(UpdateCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var window = new UpdateAvailableWindow
        {
            DataContext = new UpdateAvailableViewModel(result, _localizationService),
            Owner = Application.Current?.MainWindow
        };

        window.ShowDialog();
    }
}
