/*
 * Dialog that gathers settings for building a disc image and packs them into a CreateIsoOptions
 * through Capture. The getters tidy the raw input: a blank label becomes "CDROM", a blank boot
 * path or password becomes null, and a bad split size becomes 0. The output Browse button sets
 * both the file extension and RawMode12352 from the chosen filter. Create closes the dialog only
 * when an output path is present.
 */
using System.IO;
using System.Windows;
using RendaZo.Localization;

namespace RendaZo.App;

public partial class CreateIsoWindow : Window
{
    public CreateIsoWindow() { InitializeComponent(); }

    public string OutputPath { get => OutputBox.Text.Trim(); set => OutputBox.Text = value; }

    public string VolumeLabel
    {
        get => string.IsNullOrWhiteSpace(LabelBox.Text) ? "CDROM" : LabelBox.Text.Trim();
        set => LabelBox.Text = value;
    }

    public string? BootImagePath => string.IsNullOrWhiteSpace(BootBox.Text) ? null : BootBox.Text.Trim();
    public bool UseJoliet => JolietBox.IsChecked == true;
    public bool UseUdf => UdfBox.IsChecked == true;
    public bool Compress => CompressBox.IsChecked == true;
    public string? Password => string.IsNullOrEmpty(PasswordBox.Password) ? null : PasswordBox.Password;
    /// <summary>
    /// The split size is entered in megabytes and returned in bytes, so "700" gives 700 × 1024 ×
    /// 1024 = 734,003,200. Text that does not parse, or a value of zero or below, gives 0.
    /// </summary>
    public long VolumeSize => long.TryParse(SplitBox.Text, out var mb) && mb > 0 ? mb * 1024L * 1024L : 0;
    /// <summary>
    /// Only the output Browse dialog sets this, so typing a path by hand keeps whatever value it
    /// last had.
    /// </summary>
    public bool RawMode12352 { get; private set; }

    public CreateIsoOptions Capture() => new(OutputPath, VolumeLabel, BootImagePath,
                                             UseJoliet, UseUdf, Compress,
                                             Password, VolumeSize, RawMode12352);

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = DialogFilters.IsoOrDsimOrCue,
            FileName = string.IsNullOrWhiteSpace(OutputPath) ? "image.iso" : Path.GetFileName(OutputPath)
        };
        if (dlg.ShowDialog(this) == true)
        {
            // FilterIndex is one-based. Filters 3 and 4 both give a .cue path, so this flag is the
            // only thing that tells them apart. Choosing any other filter resets it to false, and
            // cancelling the dialog leaves it as it was.
            RawMode12352 = dlg.FilterIndex == 4;
            OutputBox.Text = dlg.FilterIndex switch
            {
                2 => Path.ChangeExtension(dlg.FileName, ".dsim"),
                3 or 4 => Path.ChangeExtension(dlg.FileName, ".cue"),
                _ => Path.ChangeExtension(dlg.FileName, ".iso")
            };
        }
    }

    private void BrowseBoot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = DialogFilters.BootImage };
        if (dlg.ShowDialog(this) == true) BootBox.Text = dlg.FileName;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            MessageBox.Show(this, L.T("Create.NeedOutput"), L.T("App.Title"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Setting DialogResult closes the modal window and makes ShowDialog return true, and the
        // caller then reads Capture.
        DialogResult = true;
    }
}
