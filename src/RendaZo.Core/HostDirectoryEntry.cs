namespace RendaZo.Core;

/// <summary>A host file or folder shown at an image path, so host content can be written into images.</summary>
public sealed class HostDirectoryEntry : IDirectoryEntry
{
    /// <summary>System entries such as "System Volume Information" are not listed: they can't be read.</summary>
    private static readonly EnumerationOptions Listing = new() { AttributesToSkip = FileAttributes.System };

    private readonly string _hostPath;

    public HostDirectoryEntry(string hostPath, string imagePath)
    {
        _hostPath = Path.GetFullPath(hostPath);
        FullPath = ImagePaths.Normalize(imagePath);
        Name = ImagePaths.GetName(FullPath);
        IsDirectory = Directory.Exists(_hostPath);
        if (!IsDirectory && !File.Exists(_hostPath))
            throw new FileNotFoundException($"'{hostPath}' was not found.", hostPath);
        Size = IsDirectory ? 0 : new FileInfo(_hostPath).Length;
        LastWriteTimeUtc = IsDirectory ? Directory.GetLastWriteTimeUtc(_hostPath) : File.GetLastWriteTimeUtc(_hostPath);
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public DateTime? LastWriteTimeUtc { get; }

    /// <summary>Folders first, then files, each by name.</summary>
    public IEnumerable<IDirectoryEntry> GetChildren()
    {
        if (!IsDirectory) return [];
        var directories = Directory.EnumerateDirectories(_hostPath, "*", Listing).Order(StringComparer.OrdinalIgnoreCase);
        var files = Directory.EnumerateFiles(_hostPath, "*", Listing).Order(StringComparer.OrdinalIgnoreCase);
        return directories.Concat(files)
            .Select(path => new HostDirectoryEntry(path, ImagePaths.Combine(FullPath, Path.GetFileName(path))))
            .ToList();
    }

    public Stream OpenRead(long maxBytes = -1)
    {
        if (IsDirectory) throw new InvalidOperationException("Cannot open a directory as a stream.");
        return SessionIo.Limit(File.OpenRead(_hostPath), maxBytes);
    }

    /// <summary>Request items for a host file or folder placed at <paramref name="imagePath"/>, and everything below it.</summary>
    public static IEnumerable<ImageCreateItem> Collect(string hostPath, string imagePath) =>
        Collect(new HostDirectoryEntry(hostPath, imagePath));

    /// <summary>Request items for the contents of a host folder placed at the image root.</summary>
    public static IEnumerable<ImageCreateItem> Collect(string hostRoot) => Collect(hostRoot, "/");

    /// <summary>Request items for an entry and every folder and file below it; the root itself needs none.</summary>
    public static IEnumerable<ImageCreateItem> Collect(IDirectoryEntry root)
    {
        var path = ImagePaths.Normalize(root.FullPath);
        if (path != "/") yield return new ImageCreateItem(path, root);
        if (!root.IsDirectory) yield break;
        foreach (var child in root.GetChildren())
            foreach (var item in Collect(child))
                yield return item;
    }
}
