using System.Windows;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>
/// Search inside an image — filename and/or text, optional date limits,
/// in a folder and optionally its subfolders.
/// </summary>
public partial class SearchImageWindow : Window
{
    public SearchImageWindow()
    {
        InitializeComponent();
        // Both pickers start on today but only count once their checkbox is ticked.
        BeforeDate.SelectedDate = DateTime.Today;
        AfterDate.SelectedDate = DateTime.Today;
    }

    /// <summary>Folder to search (image-internal path).</summary>
    public string LookIn => LookBox.Text.Trim();

    /// <summary>Filename filter, may be blank.</summary>
    public string NameQuery => NameBox.Text.Trim();

    /// <summary>Text content filter, may be blank.</summary>
    public string TextQuery => TextBox.Text.Trim();

    /// <summary>Only files modified before this date, or null.</summary>
    public DateTime? Before => BeforeBox.IsChecked == true ? BeforeDate.SelectedDate : null;

    /// <summary>Only files modified after this date, or null.</summary>
    public DateTime? After => AfterBox.IsChecked == true ? AfterDate.SelectedDate : null;

    /// <summary>Whether to include subfolders.</summary>
    public bool Recursive => SubBox.IsChecked == true;

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // At least one filter is required; a folder alone would match everything under it.
        if (string.IsNullOrWhiteSpace(NameQuery) && string.IsNullOrWhiteSpace(TextQuery)
            && Before is null && After is null)
        {
            MessageBox.Show(this, L.T("Search.NeedQuery"), L.T("App.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Reset leaves the dialog open; only Start returns a result.
        NameBox.Clear();
        TextBox.Clear();
        BeforeBox.IsChecked = false;
        AfterBox.IsChecked = false;
        SubBox.IsChecked = true;
        // Resets to the image root, matching the XAML default.
        LookBox.Text = "\\";
    }
}
