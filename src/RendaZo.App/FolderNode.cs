/*
 * Folder-tree nodes load their children lazily. Each new node starts with one placeholder child so
 * the tree shows an expander. Setting IsExpanded to true replaces the placeholder with real
 * children: drives or host directories when ImageEntry is null, and the image's directory entries
 * otherwise. Loaded stops repeat loads, and ReloadImageChildren clears it so an image node can
 * refresh. CaptureExpanded and RestoreExpanded record and reapply expansion by FullPath, so a
 * rebuilt tree can reopen the same folders.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using RendaZo.Core;

namespace RendaZo.App;

/// <summary>One node in the left folder tree (covers drives, host directories and disc-image directories).</summary>
public sealed class FolderNode : INotifyPropertyChanged
{
    /// <summary>
    /// A NUL character cannot occur in a real path, so it marks the placeholder. The empty path is
    /// kept for the host root.
    /// </summary>
    private const string PlaceholderPath = "\0";

    private bool _isExpanded;
    private bool _isSelected;

    public FolderNode(string name, string fullPath)
    {
        Name = name;
        FullPath = fullPath;
    }

    public string Name { get; }
    public string FullPath { get; }
    public IDirectoryEntry? ImageEntry { get; private set; }
    public bool Loaded { get; private set; }
    public ObservableCollection<FolderNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            // Children load only on expand, before the change is announced. Collapsing keeps the
            // loaded children.
            if (value)
            {
                if (ImageEntry != null) LoadImageChildren();
                else LoadHostChildren();
            }
            PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty FullPath marks the root, which LoadHostChildren fills with drives instead of
    /// directories.
    /// </summary>
    public static FolderNode HostRoot(string title) =>
        new(title, "") { Children = { Placeholder() } };

    public static FolderNode HostFolder(string path, string name) =>
        new(name, path) { Children = { Placeholder() } };

    public static FolderNode ImageFolder(IDirectoryEntry entry, string? displayName = null) =>
        new(displayName ?? (string.IsNullOrEmpty(entry.Name) ? "/" : entry.Name), entry.FullPath)
        {
            ImageEntry = entry,
            Children = { Placeholder() }
        };

    public void LoadHostChildren()
    {
        if (Loaded || ImageEntry != null) return;
        // This clears the placeholder along with any stale children.
        Children.Clear();
        try
        {
            if (FullPath.Length == 0)
            {
                // Root entry = all drives.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                    Children.Add(HostFolder(drive.RootDirectory.FullName, drive.Name.TrimEnd('\\')));
            }
            else if (Directory.Exists(FullPath))
            {
                foreach (var dir in Directory.EnumerateDirectories(FullPath).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    Children.Add(HostFolder(dir, Path.GetFileName(dir)));
            }
        }
        catch (Exception)
        {
            // Access denied / vanished. Leave empty.
        }
        // Loaded is set even after a failure, so an unreadable folder is not retried on the next
        // expand.
        Loaded = true;
    }

    public void LoadImageChildren()
    {
        if (Loaded || ImageEntry == null) return;
        Children.Clear();
        try
        {
            foreach (var dir in ImageEntry.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                Children.Add(ImageFolder(dir));
        }
        catch (Exception)
        {
        }
        Loaded = true;
    }

    public void ReloadImageChildren()
    {
        if (ImageEntry == null) return;
        // Children are rebuilt as new nodes that are not expanded, so callers wanting the old
        // layout capture expansion first and restore it afterwards.
        Loaded = false;
        LoadImageChildren();
    }

    public void ClearSelection()
    {
        IsSelected = false;
        foreach (var child in Children)
            child.ClearSelection();
    }

    public FolderNode? FindImagePath(string path)
    {
        // Placeholders never match. Because unloaded nodes hold only a placeholder, the search
        // reaches only folders that have been loaded.
        if (IsPlaceholder)
            return null;

        if (ImagePaths.Equals(FullPath, path))
            return this;

        foreach (var child in Children)
        {
            var found = child.FindImagePath(path);
            if (found is not null)
                return found;
        }

        return null;
    }

    public void RestoreExpanded(IReadOnlyDictionary<string, bool> expanded)
    {
        // Expanding loads the children before the loop below visits them, so nested folders reopen
        // in a single pass. Paths that are missing or marked false leave the node as it is rather
        // than collapsing it.
        if (expanded.TryGetValue(FullPath, out var value) && value)
            IsExpanded = true;

        foreach (var child in Children)
            child.RestoreExpanded(expanded);
    }

    public void CaptureExpanded(Dictionary<string, bool> expanded)
    {
        if (IsPlaceholder)
            return;

        expanded[FullPath] = IsExpanded;
        foreach (var child in Children)
            child.CaptureExpanded(expanded);
    }

    public bool IsPlaceholder => FullPath == PlaceholderPath;

    /// <summary>
    /// Marked Loaded so that expanding a placeholder loads nothing.
    /// </summary>
    private static FolderNode Placeholder() => new("…", PlaceholderPath) { Loaded = true };
}
