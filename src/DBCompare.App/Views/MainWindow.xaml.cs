/*
 * Code-behind of the main window. It only hands the password box's text to the connection view
 * model, since a PasswordBox offers no bindable password.
 */
using System.Windows;
using System.Windows.Controls;
using DBCompare.App.ViewModels;

namespace DBCompare.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox { DataContext: DatabaseConnectionViewModel connection } passwordBox)
        {
            connection.Password = passwordBox.Password;
        }
    }
}
