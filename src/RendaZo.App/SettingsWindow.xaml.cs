/*
 * Edits the shared AppSettings.Current through a dialog. The constructor copies each setting into
 * its control, and Ok_Click copies the controls back, normalizes them, saves, and closes with a
 * true result. Closing any other way leaves the settings object untouched, because it is only
 * written in Ok_Click. The Explorer and recent-files buttons act immediately rather than waiting
 * for OK.
 */
using System.Windows;
using System.Windows.Controls;
using RendaZo.Media;
using RendaZo.Localization;

namespace RendaZo.App;


public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        var s=AppSettings.Current;
        // This box is always shown checked; it is not read from a setting and is not written back
        // in Ok_Click.
        ExplorerBox.IsChecked=true;
        RememberBox.IsChecked=s.RememberUi;
        FolderSizeBox.IsChecked=s.ShowFolderSize;
        IsoBox.IsChecked=s.UseIso9660;
        JolietBox.IsChecked=s.UseJoliet;
        UdfBox.IsChecked=s.UseUdf;
        OptimizeBox.IsChecked=s.OptimizeLayout;
        BufferBox.Text=s.BurnBufferMb.ToString();
        VerifyBox.IsChecked=s.VerifyBurn;
        EjectBox.IsChecked=s.EjectAfterBurn;
        CloseDiscBox.IsChecked=s.CloseDisc;
        TempBox.Text=s.TempDir;
        ViewerBox.Text=s.Viewer;
        DefaultDirBox.Text=s.DefaultDir;
        AutoMountBox.IsChecked=s.AutoMountJump;
        // The slot choices are 1 to 8. The stored value goes through
        // DriveLetterAllocator.ClampSlots before selection, so it matches one of these items.
        for(int i=1;i<=8;i++) SlotsBox.Items.Add(i);
        SlotsBox.SelectedItem=DriveLetterAllocator.ClampSlots(s.VirtualDriveSlots);
        // The first item stands for automatic choice and carries an empty tag. The letters follow,
        // tagged like "E:", which is the form saved back in Ok_Click.
        LetterBox.Items.Add(new ComboBoxItem{Content=L.T("Settings.PreferredLetterAuto"),Tag=""});
        foreach(char letter in "DEFGHIJKLMNOPQRSTUVWXYZ") LetterBox.Items.Add(new ComboBoxItem{Content=$"{letter}:",Tag=$"{letter}:"});
        // A null normalized letter becomes "", which matches the automatic item's tag.
        string prefer=DriveLetterAllocator.Normalize(s.PreferredLetter)??"";
        foreach(ComboBoxItem item in LetterBox.Items) if(string.Equals(item.Tag as string,prefer,StringComparison.OrdinalIgnoreCase)) { LetterBox.SelectedItem=item; break; }
        // When no tag matched, the automatic item at index 0 is selected.
        LetterBox.SelectedIndex=LetterBox.SelectedIndex<0?0:LetterBox.SelectedIndex;
        TrayBox.IsChecked=s.ShowTrayIcon;
        MinimizeTrayBox.IsChecked=s.MinimizeToTray;
        NameFormatBox.Text=s.NameFormat;
        AudioFormatBox.Text=s.AudioFormat;
        AudioModeBox.SelectedIndex=s.AudioMode=="single"?1:0;
    }
    void InstallExplorer_Click(object sender,RoutedEventArgs e){ ExplorerIntegration.Install(); MessageBox.Show(this,L.T("Msg.ExplorerInstalled"),L.T("App.Title"),MessageBoxButton.OK,MessageBoxImage.Information); }
    void RemoveExplorer_Click(object sender,RoutedEventArgs e){ ExplorerIntegration.Remove(); MessageBox.Show(this,L.T("Msg.ExplorerRemoved"),L.T("App.Title"),MessageBoxButton.OK,MessageBoxImage.Information); }
    void ClearRecent_Click(object sender,RoutedEventArgs e)=>RecentFiles.Clear();
    void Ok_Click(object sender,RoutedEventArgs e)
    {
        var s=AppSettings.Current;
        s.RememberUi=RememberBox.IsChecked==true;
        s.ShowFolderSize=FolderSizeBox.IsChecked==true;
        s.UseIso9660=IsoBox.IsChecked==true;
        s.UseJoliet=JolietBox.IsChecked==true;
        s.UseUdf=UdfBox.IsChecked==true;
        s.OptimizeLayout=OptimizeBox.IsChecked==true;
        // Unparsable text falls back to 16, and parsed values are clamped to 16–4096. For example,
        // "8" saves as 16 and "10000" as 4096.
        s.BurnBufferMb=int.TryParse(BufferBox.Text,out int buffer)?Math.Clamp(buffer,16,4096):16;
        s.VerifyBurn=VerifyBox.IsChecked==true;
        s.EjectAfterBurn=EjectBox.IsChecked==true;
        s.CloseDisc=CloseDiscBox.IsChecked==true;
        s.TempDir=TempBox.Text.Trim();
        s.Viewer=ViewerBox.Text.Trim();
        s.DefaultDir=DefaultDirBox.Text.Trim();
        s.AutoMountJump=AutoMountBox.IsChecked==true;
        // If nothing is selected, 4 is used before clamping.
        s.VirtualDriveSlots=DriveLetterAllocator.ClampSlots(SlotsBox.SelectedItem is int i?i:4);
        // Saves the selected item's tag, which is "" for automatic or a letter with a colon.
        s.PreferredLetter=(LetterBox.SelectedItem as ComboBoxItem)?.Tag as string??"";
        s.ShowTrayIcon=TrayBox.IsChecked==true;
        s.MinimizeToTray=MinimizeTrayBox.IsChecked==true;
        s.NameFormat=NameFormatBox.Text.Trim();
        s.AudioFormat=AudioFormatBox.Text.Trim();
        // Index 1 maps to "single"; any other index, including none selected, saves "multiple".
        s.AudioMode=AudioModeBox.SelectedIndex==1?"single":"multiple";
        s.Save(); DialogResult=true;
    }
}
