using RendaZo.Core;
using DiscUtils;

namespace RendaZo.Formats.Iso;

/// <summary>A file or directory read out of an ISO image.</summary>
internal sealed class IsoDirectoryEntry : IDirectoryEntry
{
    private readonly DiscFileSystem _fileSystem;
    private readonly string _discPath;
    private readonly object _sync;

    public IsoDirectoryEntry(DiscFileSystem fileSystem, string discPath, string name,
        bool isDirectory, long size, DateTime? lastWriteTimeUtc, object sync)
    {
        _fileSystem = fileSystem;
        _discPath = discPath;
        _sync = sync;
        Name = name;
        // FullPath is the display form of the disc path; the disc path itself is kept for
        // DiscUtils calls.
        FullPath = ImagePaths.FromDisc(discPath);
        IsDirectory = isDirectory;
        Size = size;
        LastWriteTimeUtc = lastWriteTimeUtc;
    }

    /// <summary>
    /// The root uses the DiscUtils path "\" with an empty name and no timestamp.
    /// </summary>
    public static IsoDirectoryEntry Root(DiscFileSystem fileSystem, object sync)
        => new(fileSystem, "\\", "", true, 0, null, sync);

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public DateTime? LastWriteTimeUtc { get; }

    public IEnumerable<IDirectoryEntry> GetDirectories()
    {
        // Files have no children, so an empty list is returned without touching the disc.
        if (!IsDirectory) return [];
        // Enumerate under the shared I/O lock so DiscUtils' (non-thread-safe) readers, shared
        // with the other open panes, are never driven from two threads at once. Materialise
        // the listing so no disc I/O happens while the caller iterates.
        return SessionIo.Snapshot(_sync, () =>
        {
            var list = new List<IDirectoryEntry>();
            foreach (var d in _fileSystem.GetDirectories(_discPath))
                list.Add(FromDirectory(d));
            return list;
        });
    }

    public IEnumerable<IDirectoryEntry> GetChildren()
    {
        if (!IsDirectory) return [];
        // Directories come before files, and the whole listing is built under the shared lock, as
        // in GetDirectories.
        return SessionIo.Snapshot(_sync, () =>
        {
            var list = new List<IDirectoryEntry>();
            foreach (var d in _fileSystem.GetDirectories(_discPath))
                list.Add(FromDirectory(d));
            foreach (var f in _fileSystem.GetFiles(_discPath))
            {
                var info = _fileSystem.GetFileInfo(f);
                list.Add(new IsoDirectoryEntry(_fileSystem, f, info.Name, false, info.Length,
                    ToUtc(info.LastWriteTimeUtc), _sync));
            }
            return list;
        });
    }

    private IsoDirectoryEntry FromDirectory(string directory)
    {
        var info = _fileSystem.GetDirectoryInfo(directory);
        return new IsoDirectoryEntry(_fileSystem, directory, info.Name, true, 0,
            ToUtc(info.LastWriteTimeUtc), _sync);
    }

    public Stream OpenRead(long maxBytes = -1)
    {
        if (IsDirectory) throw new InvalidOperationException("Cannot open a directory as a stream.");
        // Read member files fully into memory so the stream outlives the shared file handle.
        return SessionIo.Buffer(_sync, () => _fileSystem.OpenFile(_discPath, FileMode.Open, FileAccess.Read), maxBytes);
    }

    private static DateTime? ToUtc(DateTime value)
        => value == DateTime.MinValue ? null : DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
