/*
 * Contract for opening the settings dialog, taking no arguments and returning nothing.
 */
namespace DBCompare.App.Services;

public interface ISettingsDialogService
{
    void ShowSettingsDialog();
}
