/*
 * Modal one-line name prompt. Ask builds it with an owner, title and starting text, shows it, and
 * returns the trimmed text when OK passes the file-name check, or null when the dialog is
 * cancelled.
 */
using System.Windows;
using RendaZo.Core;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>
/// Small single-field prompt (rename, new folder…). Validates the name
/// before closing.
/// </summary>
public partial class NamePromptWindow : Window
{
    public NamePromptWindow()
    {
        InitializeComponent();
        // Selecting and focusing wait for Loaded, so the preset text is already fully selected
        // when the dialog appears.
        Loaded += (_, _) =>
        {
            NameBox.SelectAll();
            NameBox.Focus();
        };
    }

    public string Value
    {
        get => NameBox.Text.Trim();
        set => NameBox.Text = value;
    }

    public static string? Ask(Window owner, string title, string initial)
    {
        var dialog = new NamePromptWindow { Owner = owner, Title = title, Value = initial };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The check runs on the trimmed text, so leading and trailing spaces never reach it or the
        // caller.
        if (!ImagePaths.IsValidFileName(Value))
        {
            MessageBox.Show(this, L.T("Prompt.InvalidName"), L.T("App.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }
}
