/*
 * Static helpers for host-disk file work. They put paths on the clipboard as a file-drop list and
 * paste or copy sources into a folder without overwriting. They fall back to copy-then-delete when
 * a move crosses volumes, send items to the Recycle Bin, and open items in Explorer or their
 * default app. PasteInto reads the clipboard and passes to CopySourcesInto, which picks a free
 * name with UniquePath. Paths that no longer exist are silently skipped.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace RendaZo.App;

internal static class HostFileOps
{
    public const string ImagePathsFormat = "RendaZo.ImagePaths";

    /// <summary>
    /// These are the shell's FO_DELETE and FOF_* values. AllowUndo sends deleted items to the
    /// Recycle Bin, while NoConfirmation and Silent suppress prompts and the progress window.
    /// </summary>
    private const uint FoDelete = 3;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOp fileOp);

    public static void CopyToClipboard(IReadOnlyList<string> paths, bool cut = false)
    {
        var files = paths.Where(path => File.Exists(path) || Directory.Exists(path)).ToArray();
        // If no path exists, the clipboard is left untouched.
        if (files.Length == 0)
            return;

        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, files);
        if (cut)
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Move)));
        // copy: true keeps the data on the clipboard after this process exits.
        Clipboard.SetDataObject(data, copy: true);
    }

    public static string[] ClipboardFiles() =>
        Clipboard.ContainsFileDropList()
        ? Clipboard.GetFileDropList().Cast<string>().Where(path => !string.IsNullOrWhiteSpace(path)).ToArray()
        : Array.Empty<string>();

    public static void PasteInto(string destinationDirectory, bool move = false)
    {
        // This is checked up front so that a missing target fails before any item is copied or
        // moved.
        if (string.IsNullOrWhiteSpace(destinationDirectory) || !Directory.Exists(destinationDirectory))
            throw new DirectoryNotFoundException(destinationDirectory);

        CopySourcesInto(destinationDirectory, ClipboardFiles(), move);
    }

    public static void CopySourcesInto(string destinationDirectory, IEnumerable<string> sources, bool move = false)
    {
        foreach (var source in sources.Where(path => File.Exists(path) || Directory.Exists(path)))
        {
            // Trailing separators are trimmed so that "D:\Photos\" yields the name "Photos" rather
            // than an empty one.
            var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Nothing is overwritten: pasting "a.txt" next to an existing one produces "a
            // (2).txt".
            var dest = UniquePath(Path.Combine(destinationDirectory, name));
            if (move)
            {
                MoveItem(source, dest);
            }
            else if (Directory.Exists(source))
            {
                CopyDirectory(source, dest);
            }
            else
            {
                File.Copy(source, dest);
            }
        }
    }

    public static void Recycle(IReadOnlyList<string> paths)
    {
        var existing = paths.Where(path => File.Exists(path) || Directory.Exists(path)).ToArray();
        if (existing.Length == 0)
            return;

        // SHFileOperation needs NUL-separated paths ending in a double NUL, so ["a","b"] becomes
        // "a\0b\0\0".
        var from = string.Join("\0", existing) + "\0\0";
        var operation = new ShFileOp
        {
            wFunc = FoDelete,
            pFrom = from,
            fFlags = FofAllowUndo | FofNoConfirmation | FofSilent
        };

        var result = SHFileOperation(ref operation);
        // A nonzero result is ignored when the shell reports that the operation was aborted.
        if (result != 0 && !operation.fAnyOperationsAborted)
            throw new IOException($"Could not delete the selected items ({result}).");
    }

    public static void OpenInExplorer(string path)
    {
        if (Directory.Exists(path))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", path) { UseShellExecute = true });
            return;
        }

        // For a file, Explorer opens the parent folder with the item highlighted.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    public static void ShellOpen(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;

        var folder = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
        // If every name from (2) to (999) is taken, the original path comes back, and the copy or
        // move that follows meets the existing item.
        return path;
    }

    private static void MoveItem(string source, string dest)
    {
        try
        {
            if (Directory.Exists(source))
                Directory.Move(source, dest);
            else
                File.Move(source, dest);
        }
        catch (IOException) when (!string.Equals(Path.GetPathRoot(Path.GetFullPath(source)), Path.GetPathRoot(Path.GetFullPath(dest)), StringComparison.OrdinalIgnoreCase))
        {
            // Cross-volume: copy + delete. On the same volume the error (a locked file, say) is
            // the move's own and is rethrown.
            if (Directory.Exists(source))
            {
                CopyDirectory(source, dest);
                // The source is deleted only after the copy completes, so a failed copy leaves it
                // intact.
                Directory.Delete(source, recursive: true);
            }
            else
            {
                File.Copy(source, dest);
                File.Delete(source);
            }
        }
    }

    private static void CopyDirectory(string source, string dest, string? copyRoot = null)
    {
        // A folder pasted into itself or one of its subfolders puts the copy inside the source;
        // the copy's own root is skipped so it is not listed and copied again.
        copyRoot ??= Path.GetFullPath(dest);
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: false);
        // GetDirectories runs after CreateDirectory, so the new folder can appear here. For
        // example, copying C:\A into C:\A gives dest C:\A\A, which this check skips.
        foreach (var directory in Directory.GetDirectories(source))
            if (!string.Equals(Path.GetFullPath(directory), copyRoot, StringComparison.OrdinalIgnoreCase))
                CopyDirectory(directory, Path.Combine(dest, Path.GetFileName(directory)), copyRoot);
    }

    /// <summary>
    /// Field order and types must match the shell's SHFILEOPSTRUCTW. The struct is passed by ref so
    /// that fAnyOperationsAborted comes back set by the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
}
