using System.Windows;
using RendaZo.Localization;
using RendaZo.Media;

namespace RendaZo.App;

/// <summary>
/// Mounted images on the machine. Open shows the selected drive;
/// the unmount buttons dismount.
/// </summary>
public partial class MountsWindow : Window
{
    private readonly UniversalMounter _mounter;
    private readonly Action<string> _openDrive;

    public MountsWindow(UniversalMounter mounter, Action<string> openDrive)
    {
        _mounter = mounter;
        _openDrive = openDrive;
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        // With no sessions the list shows one placeholder record whose Source is the localized
        // empty text and whose DriveLetter and MountedPath are unset, so Open and Unmount ignore it.
        MountList.ItemsSource = _mounter.Sessions.ToList();
        if (MountList.Items.Count == 0)
            MountList.ItemsSource = new[] { new MountRecord { Source = L.T("Mounts.Empty") } };
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Only a record with a non-empty drive letter opens; the placeholder and a blank selection
        // do nothing.
        if (MountList.SelectedItem is not MountRecord { DriveLetter: { Length: > 0 } drive }) return;
        // Normalizes "E", "E:" or "E:\" to "E:\" before handing it to the caller.
        _openDrive(drive.TrimEnd(':', '\\') + ":\\");
        Close();
    }

    private void Unmount_Click(object sender, RoutedEventArgs e)
    {
        // Every mounted record has a mounted path; the placeholder row has none, so it is ignored.
        if (MountList.SelectedItem is not MountRecord record || string.IsNullOrEmpty(record.Source) || string.IsNullOrEmpty(record.MountedPath))
            return;
        try
        {
            _mounter.Dismount(record.Source);
            Reload();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UnmountAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // "all" is passed to the mounter as the image source for a full dismount.
            _mounter.Dismount("all");
            Reload();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
