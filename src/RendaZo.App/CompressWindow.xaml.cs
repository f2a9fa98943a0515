/*
 * A dialog that collects a source disc image, a target path and an optional password. It closes
 * with DialogResult true only when both paths are filled and, if a password is enabled, the
 * password matches its confirmation. Picking a source fills the target with the same path ending
 * in .dsim. Callers read SourcePath, TargetPath and Password after ShowDialog returns true.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>Choose a source image, a target file and an optional password.</summary>
public partial class CompressWindow : Window
{
    public CompressWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The text is trimmed on each read, so leading or trailing spaces in the box never reach the
    /// caller.
    /// </summary>
    public string SourcePath => SourceBox.Text.Trim();

    public string TargetPath => TargetBox.Text.Trim();

    /// <summary>The password, or null when none is to be used.</summary>
    public string? Password
    {
        get
        {
            // Returns null both when the box is unchecked and when it is checked but left empty,
            // so an empty password is never passed on.
            if (PasswordCheck.IsChecked != true || string.IsNullOrEmpty(PasswordBox.Password))
            {
                return null;
            }

            return PasswordBox.Password;
        }
    }

    public void Prefill(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        SourceBox.Text = source;
        // For example, C:\img\disc.iso gives C:\img\disc.dsim; any target typed earlier is
        // overwritten.
        TargetBox.Text = Path.ChangeExtension(source, ".dsim");
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = DialogFilters.DiscImages };
        if (dialog.ShowDialog(this) == true)
        {
            Prefill(dialog.FileName);
        }
    }

    private void BrowseTarget_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = DialogFilters.IsoOrDsim, FileName = "image.dsim" };
        if (dialog.ShowDialog(this) == true)
        {
            TargetBox.Text = dialog.FileName;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SourcePath) || string.IsNullOrWhiteSpace(TargetPath))
        {
            MessageBox.Show(this, L.T("Create.NeedOutput"), L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The confirmation is compared only when the password box is checked; two empty fields
        // pass here, and Password then returns null.
        if (PasswordCheck.IsChecked == true && PasswordBox.Password != ConfirmBox.Password)
        {
            MessageBox.Show(this, L.T("Compress.Mismatch"), L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }
}
