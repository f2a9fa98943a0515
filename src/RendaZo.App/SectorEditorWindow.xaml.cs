/*
 * Hex viewer and editor for one 2048-byte sector of any file, chosen by the LBA box. Changing the
 * path or the LBA calls Reload, which reads the sector into _data, renders it with ToHex and
 * clears the dirty state. Edits to the hex text set _dirty and enable Save, which turns the text
 * back into bytes with ParseHex and writes them at the sector's offset. The _loading flag
 * surrounds every programmatic change to the hex text so that those changes don't count as edits.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>
/// Hex view/edit of one 2048-byte sector of an image file (or any
/// file — no ISO structure needed). Save writes the sector back in
/// place.
/// </summary>
public partial class SectorEditorWindow : Window
{
    private byte[] _data = Array.Empty<byte>();
    private bool _dirty;
    private bool _loading;

    public SectorEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>Starts the view at <paramref name="path"/>.</summary>
    public void LoadPath(string path)
    {
        SourceBox.Text = path ?? "";
        Reload();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = DialogFilters.AllFiles };
        if (dialog.ShowDialog(this) != true) return;
        SourceBox.Text = dialog.FileName;
        Reload();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        // Stops at LBA 0. The new text raises Lba_Changed, which reloads the view.
        if (TryLba() is { } lba and > 0) LbaBox.Text = (lba - 1).ToString();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // There is no upper bound here; moving past the end of the file makes Reload show the
        // no-data text.
        if (TryLba() is { } lba) LbaBox.Text = (lba + 1).ToString();
    }

    private void Lba_Changed(object sender, TextChangedEventArgs e)
    {
        if (HexBox == null) return;   // controls not created yet
        Reload();
    }

    private void Hex_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _dirty = true;
        SaveButton.IsEnabled = _dirty && File.Exists(SourceBox.Text);
    }

    private void Reload()
    {
        if (SourceBox == null || LbaBox == null || HexBox == null || SaveButton == null)
            return;                       // controls not created yet
        string path = SourceBox.Text.Trim();
        if (!File.Exists(path) || TryLba() is not { } lba)
        {
            _loading = true;
            HexBox.Text = L.T("Sector.NoData");
            _loading = false;
            SaveButton.IsEnabled = false;
            return;
        }

        const int size = 2048;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The multiplication is done in long, so LBA 3 gives offset 6144 and large LBAs don't
            // overflow.
            long offset = lba * size;
            if (offset >= stream.Length)
            {
                _loading = true;
                HexBox.Text = L.T("Sector.NoData");
                _loading = false;
                return;
            }
            stream.Position = offset;
            _data = new byte[size];
            int read = stream.Read(_data, 0, size);
            // A final partial sector comes back short. In a 5000-byte file, LBA 2 starts at 4096
            // and reads 904 bytes, so _data, the dump and the size box all hold 904.
            Array.Resize(ref _data, read);
            _loading = true;
            HexBox.Text = ToHex(_data);
            LbaLabel.Text = $"LBA = {lba}";
            SizeBox.Text = read.ToString();
            _loading = false;
            _dirty = false;
            SaveButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string path = SourceBox.Text.Trim();
        if (!File.Exists(path) || TryLba() is not { } lba) return;
        try
        {
            byte[] bytes = ParseHex(HexBox.Text);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            // Writes as many bytes as ParseHex produced, starting at the sector's first byte, so
            // the span written follows the edited text rather than the original sector length.
            stream.Position = lba * 2048L;
            stream.Write(bytes, 0, bytes.Length);
            _dirty = false;
            SaveButton.IsEnabled = false;
        }
        catch (IOException ex)
        {
            // An IOException, such as a sharing conflict with another process, gets the
            // Sector.Locked text added under the message.
            MessageBox.Show(this, ex.Message + Environment.NewLine + L.T("Sector.Locked"),
                L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, L.T("App.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private long? TryLba()
    {
        // Any non-negative long is accepted; text like -1 or abc gives null, which Reload and Save
        // treat as no sector.
        return long.TryParse(LbaBox.Text, out var value) && value >= 0 ? value : (long?)null;
    }

    private static string ToHex(byte[] data)
    {
        var sb = new StringBuilder();
        for (int offset = 0; offset < data.Length; offset += 16)
        {
            // Each row has an eight-digit offset and two spaces in columns 0 to 9, sixteen byte
            // columns with an extra gap after the eighth in columns 10 to 58, one space, then
            // ASCII text from column 60.
            sb.Append(offset.ToString("X8")).Append("  ");
            int cols = Math.Min(16, data.Length - offset);
            for (int i = 0; i < 16; i++)
            {
                sb.Append(i < cols ? data[offset + i].ToString("X2") : "  ");
                sb.Append(i == 7 ? "  " : " ");
            }
            sb.Append(' ');
            for (int i = 0; i < cols; i++)
            {
                byte b = data[offset + i];
                sb.Append(b is >= 32 and < 127 ? (char)b : '.');
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static byte[] ParseHex(string text)
    {
        // Accepts the classic dump layout: "00000000  DE AD ... ascii" —
        // only the byte columns need to match.
        var result = new List<byte>();
        foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Columns 10 to 58 are exactly the byte columns ToHex writes. A line of ten characters
            // or fewer is parsed whole, so a lone FF line yields one byte.
            var middle = line.Length > 10 ? line[10..Math.Min(line.Length, 59)] : line;
            // Parsing a line stops at its first token that isn't two hex digits, so 41 42 zz 43
            // keeps only 0x41 and 0x42.
            var bytes = middle.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .TakeWhile(part => part.Length == 2 && part.All(Uri.IsHexDigit))
                .Select(part => Convert.ToByte(part, 16));
            result.AddRange(bytes);
        }
        return result.ToArray();
    }
}
