/*
 * Opens ZIP, 7-Zip and RAR files through SharpCompress as read-only image sessions. Open hands the
 * archive to ArchiveSession, which builds a path tree from every entry's key and wraps each entry
 * in an ArchiveEntry sharing one lock object. If anything fails, the archive is disposed and the
 * error rewrapped. Entry reads go through that lock, and disposing the session disposes the
 * archive.
 */
using RendaZo.Core;
using SharpCompress.Archives;

namespace RendaZo.Formats.Extra;

/// <summary>ZIP, 7-Zip and RAR archives, browsed and extracted like a disc image.</summary>
public sealed class ArchiveImageFormat : IImageFormat
{
    public string Name => "Archive";
    public bool CanCreate => false;

    public IReadOnlyList<string> Extensions { get; } = [".zip", ".7z", ".rar"];

    /// <summary>
    /// A file with one of these extensions is accepted without its contents being inspected.
    /// </summary>
    public bool CanOpen(string path) => File.Exists(path) &&
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public IImageSession Open(string path)
    {
        IArchive? archive = null;
        try
        {
            archive = ArchiveFactory.Open(path);
            return new ArchiveSession(path, archive);
        }
        catch (Exception ex)
        {
            // archive is still null if ArchiveFactory.Open threw; if the session constructor threw
            // instead, this releases the opened archive.
            archive?.Dispose();
            throw new ImageFormatException($"Could not open archive '{path}'.", ex);
        }
    }

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null) =>
        throw new ImageFormatException("Archives are read-only in RendaZo.");
}

/// <summary>An open archive; its entries form the tree, and folders the archive only implies are made up.</summary>
internal sealed class ArchiveSession : IImageSession
{
    private readonly IArchive _archive;
    private readonly DirectoryNode _root;

    public ArchiveSession(string path, IArchive archive)
    {
        SourcePath = path;
        _archive = archive;
        // SharpCompress readers share the archive stream, so entry reads are serialised.
        var gate = new object();
        var entries = archive.Entries.ToList();
        // The tree is keyed by the raw entry key, with an empty string standing in for null, while
        // each ArchiveEntry gets the normalised path.
        _root = PathTree.Build(entries.Select(entry =>
            (entry.Key ?? "", (IDirectoryEntry)new ArchiveEntry(entry, ImagePaths.Normalize(entry.Key), gate))));
        // The notes count only entries that are not directories.
        Info = new ImageInfo
        {
            VolumeLabel = Path.GetFileNameWithoutExtension(path),
            ImageSize = new FileInfo(path).Length,
            FileSystem = archive.Type.ToString(),
            Notes = $"{entries.Count(entry => !entry.IsDirectory)} file(s).",
        };
    }

    public string SourcePath { get; }
    public string FormatName => "Archive";
    public ImageInfo Info { get; }
    public IDirectoryEntry Root => _root;

    public IDirectoryEntry? Find(string imagePath) => _root.Find(imagePath);

    public void Extract(string imagePath, string destinationDirectory, IJobContext? job = null) =>
        (Find(imagePath) ?? throw new FileNotFoundException($"'{imagePath}' was not found in the image."))
            .ExtractEntry(destinationDirectory, job);

    public void Dispose() => _archive.Dispose();
}

/// <summary>One archive member; its data is decompressed into memory when opened.</summary>
internal sealed class ArchiveEntry : IDirectoryEntry
{
    private readonly IArchiveEntry _entry;
    private readonly object _gate;

    public ArchiveEntry(IArchiveEntry entry, string fullPath, object gate)
    {
        _entry = entry;
        _gate = gate;
        FullPath = fullPath;
        Name = ImagePaths.GetName(fullPath);
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory => _entry.IsDirectory;
    public long Size => _entry.Size;
    public DateTime? LastWriteTimeUtc => _entry.LastModifiedTime?.ToUniversalTime();
    /// <summary>
    /// Members report no children; the folder structure comes from the session's path tree.
    /// </summary>
    public IEnumerable<IDirectoryEntry> GetChildren() => [];

    /// <summary>
    /// Hands the entry-stream opener and the shared lock to SessionIo.Buffer, so this read is
    /// serialised with other entries' reads.
    /// </summary>
    public Stream OpenRead(long maxBytes = -1) => SessionIo.Buffer(_gate, _entry.OpenEntryStream, maxBytes);
}
