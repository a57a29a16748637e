/*
 * Contract for opening the about dialog.
 */
namespace DBCompare.App.Services;

public interface IAboutDialogService
{
    void ShowAboutDialog();
}
