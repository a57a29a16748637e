/*
 * Code-behind of the settings window: disposes its view model when the window closes, so the view
 * model stops listening for language changes.
 */
using System.Windows;

namespace DBCompare.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void Window_OnClosed(object? sender, EventArgs e)
    {
        (DataContext as IDisposable)?.Dispose();
    }
}
