/*
 * Code-behind of the update window: opens a clicked link in the default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace DBCompare.App.Views;

public partial class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow()
    {
        InitializeComponent();
    }

    private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
