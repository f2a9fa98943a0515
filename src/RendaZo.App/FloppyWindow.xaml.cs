/*
 * One dialog serves both directions: reading a floppy into an image file (create) and writing a
 * file to a floppy. The constructor flag picks the title, the labels, whether the blank option is
 * shown, and whether Browse opens a save or an open dialog. OK requires a file path before it
 * closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using RendaZo.Localization;
using RendaZo.Media;

namespace RendaZo.App;

public partial class FloppyWindow : Window
{
    public bool CreateMode { get; }

    public FloppyWindow(bool create)
    {
        InitializeComponent();
        CreateMode = create;
        Title = L.T(create ? "Floppy.CreateTitle" : "Floppy.WriteTitle");
        DriveLabel.Text = L.T(create ? "Floppy.SourceDrive" : "Floppy.TargetDrive");
        FileLabel.Text = L.T(create ? "Floppy.DestFile" : "Floppy.SourceFile");
        BlankBox.Visibility = create ? Visibility.Visible : Visibility.Collapsed;

        foreach (var letter in FloppyImages.FloppyLetters())
            DriveBox.Items.Add(letter);
        // When no floppy drives are found, nothing is selected and Drive returns whatever text the
        // box holds, possibly empty.
        if (DriveBox.Items.Count > 0) DriveBox.SelectedIndex = 0;
    }

    public string Drive => DriveBox.Text;
    public string FilePath => FileBox.Text.Trim();
    /// <summary>
    /// Outside create mode the checkbox is collapsed, so the user cannot change it there.
    /// </summary>
    public bool Blank => BlankBox.IsChecked == true;

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (CreateMode)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = DialogFilters.AllFiles, FileName = "floppy.img"
            };
            // The save dialog suggests "floppy.img" because in create mode the file is the
            // destination.
            if (dlg.ShowDialog(this) == true) FileBox.Text = dlg.FileName;
        }
        else
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = DialogFilters.AllFiles };
            if (dlg.ShowDialog(this) == true) FileBox.Text = dlg.FileName;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            MessageBox.Show(this, L.T("Create.NeedOutput"), L.T("App.Title"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }
}
