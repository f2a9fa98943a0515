/*
 * Modal password entry: Password reads the box as typed, and OK closes with a true dialog result.
 */
using System.Windows;

namespace RendaZo.App;

/// <summary>Asks for a password.</summary>
public partial class PasswordWindow : Window
{
    public PasswordWindow()
    {
        InitializeComponent();
    }

    public string Password => PasswordBox.Password;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
