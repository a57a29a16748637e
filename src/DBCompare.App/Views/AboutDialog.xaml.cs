/*
 * Code-behind of the about dialog; everything it shows comes from its view model.
 */
using System.Windows;

namespace DBCompare.App.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
    }
}
