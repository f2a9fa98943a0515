/*
 * Lets the user pick files and hashes each one with the algorithm chosen in AlgoBox. One line per
 * file is appended to ResultBox, and that text can then be copied or saved. Hashing runs on a
 * worker thread one file at a time, so the window stays responsive and the lines appear in
 * selection order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using RendaZo.Core;

namespace RendaZo.App;

/// <summary>Compute checksums of chosen files.</summary>
public partial class ChecksumWindow : Window
{
    public ChecksumWindow()
    {
        InitializeComponent();
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = DialogFilters.AllFiles, Multiselect = true };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Index 0 gives MD5 and 1 gives SHA-1; any other index, including -1 when nothing is
        // selected, gives SHA-256.
        var algorithm = AlgoBox.SelectedIndex switch
        {
            0 => HashAlgorithmName.MD5,
            1 => HashAlgorithmName.SHA1,
            _ => HashAlgorithmName.SHA256,
        };

        foreach (var file in dialog.FileNames)
        {
            try
            {
                // Progress is reset for each file and set to 100 when that file's hash returns;
                // this code does not move it in between.
                Progress.Value = 0;
                // Awaiting inside the loop hashes the files one after another; the stream is
                // opened and disposed on the worker thread.
                var hash = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(file);
                    return Checksum.Compute(stream, algorithm, null);
                });
                ResultBox.AppendText($"{algorithm.Name}  {hash}  {file}{Environment.NewLine}");
                Progress.Value = 100;
            }
            catch (Exception ex)
            {
                // A file that cannot be opened or read adds an error line, and the loop goes on
                // with the next file.
                ResultBox.AppendText(file + ": " + ex.Message + Environment.NewLine);
            }
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(ResultBox.Text))
        {
            Clipboard.SetText(ResultBox.Text);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        ResultBox.Clear();
    }

    private void Write_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ResultBox.Text))
        {
            return;
        }

        // The suggested name ends in .md5 whichever algorithm produced the lines, and the box text
        // is written as it stands.
        var dialog = new SaveFileDialog { Filter = DialogFilters.AllFiles, FileName = "checksums.md5" };
        if (dialog.ShowDialog(this) == true)
        {
            File.WriteAllText(dialog.FileName, ResultBox.Text);
        }
    }
}
