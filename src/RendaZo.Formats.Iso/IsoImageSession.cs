/*
 * Opens an optical image for browsing. Open probes the stream with IsoProbe, then reads it with a
 * DiscUtils CDReader when ISO9660 descriptors exist and with a UdfReader otherwise, and builds an
 * ImageInfo summary from both the probe and the reader. The root and every entry returned by Find
 * share one lock object, so reads through the single underlying stream are serialized via
 * SessionIo.Locked. Dispose releases the reader, and releases the stream only when the session was
 * opened with ownership.
 */
using RendaZo.Core;
using DiscUtils;
using DiscUtils.Iso9660;
using DiscUtils.Udf;

namespace RendaZo.Formats.Iso;

/// <summary>
/// An open ISO9660 or UDF image. The underlying stream stays open for the lifetime of the session,
/// because every entry stream handed out by DiscUtils reads from it.
/// </summary>
public sealed class IsoImageSession : IImageSession
{
    private readonly Stream _stream;
    private readonly DiscFileSystem _fileSystem;
    private readonly IDisposable? _ownedReader;
    private readonly bool _ownStream;
    /// <summary>
    /// This is the one lock handed to the root and to each entry Find creates, so that entries
    /// reading from the shared stream do not interleave their seeks and reads.
    /// </summary>
    private readonly object _sync = new();

    private IsoImageSession(string path, Stream stream, DiscFileSystem fileSystem, IDisposable? ownedReader, ImageInfo info, bool ownStream)
    {
        SourcePath = path;
        _stream = stream;
        _fileSystem = fileSystem;
        _ownedReader = ownedReader;
        _ownStream = ownStream;
        Info = info;
        Root = IsoDirectoryEntry.Root(fileSystem, _sync);
    }

    public string SourcePath { get; }
    public string FormatName => "ISO";
    public ImageInfo Info { get; }
    public IDirectoryEntry Root { get; }

    public Stream BaseStream => _stream;

    public static IsoImageSession Open(string path)
    {
        var stream = File.OpenRead(path);
        // Passing true makes the session own the file stream. If opening throws, the catch
        // disposes the stream, because no session exists yet to do so.
        try
        {
            return Open(path, stream, true);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <param name="ownStream">true to dispose <paramref name="stream"/> with the session.</param>
    public static IsoImageSession Open(string displayPath, Stream stream, bool ownStream)
    {
        IsoProbeInfo probe = IsoProbe.Inspect(stream);
        if (!probe.IsOpticalFileSystem)
            throw new ImageFormatException($"'{displayPath}' is not an ISO9660 or UDF image.");

        DiscFileSystem fileSystem;
        IDisposable? ownedReader = null;
        bool hasElTorito = probe.HasElTorito;

        // Hybrid images that carry both ISO9660 and UDF are read through ISO9660. The UDF reader
        // is used only when no CD001 descriptor was found.
        if (probe.HasIso9660)
        {
            // Joliet is enabled when present in the image.
            stream.Position = 0;
            var cdReader = new CDReader(stream, true, true);
            fileSystem = cdReader;
            ownedReader = cdReader;
            // HasBootImage can only add to the signature result, never clear it.
            try { hasElTorito = hasElTorito || cdReader.HasBootImage; }
            catch (Exception) { /* malformed catalog: keep the raw-signature answer */ }
        }
        else
        {
            // Inspect restores the caller's position, which need not be 0, so the reader is
            // rewound before it starts.
            stream.Position = 0;
            var udfReader = new UdfReader(stream);
            fileSystem = udfReader;
            ownedReader = udfReader;
        }

        // For example, a disc with CD001 and NSR02 descriptors reports "ISO9660+UDF" even if it
        // also has Joliet. "ISO9660+Joliet" appears only when no UDF was detected.
        string fileSystemName = probe.HasUdf && probe.HasIso9660 ? "ISO9660+UDF" :
                                probe.HasUdf ? "UDF" :
                                probe.HasJoliet ? "ISO9660+Joliet" : "ISO9660";

        // Describe runs only when a boot catalog was seen. If it returns null, BootDescription
        // falls back to plain "El Torito" while Notes stays null. The volume label prefers the
        // reader's label, then the primary descriptor label, then "CDROM".
        string? bootDetails = hasElTorito ? ElTorito.Describe(stream) : null;
        var info = new ImageInfo
        {
            VolumeLabel = FirstNonEmpty(fileSystem.VolumeLabel, probe.VolumeLabel, "CDROM"),
            HasIso9660 = probe.HasIso9660,
            HasJoliet = probe.HasJoliet,
            HasUdf = probe.HasUdf,
            HasElTorito = hasElTorito,
            ImageSize = stream.CanSeek ? stream.Length : 0,
            FileSystem = fileSystemName,
            BootDescription = bootDetails ?? (hasElTorito ? "El Torito" : "No El Torito boot catalog"),
            Notes = hasElTorito ? bootDetails : "Data disc"
        };

        return new IsoImageSession(displayPath, stream, fileSystem, ownedReader, info, ownStream);
    }

    public IDirectoryEntry? Find(string imagePath) => Find(_fileSystem, _sync, Root, imagePath);

    /// <summary>Looks a path up in any DiscUtils file system whose reads go under <paramref name="sync"/>.</summary>
    internal static IDirectoryEntry? Find(DiscFileSystem fileSystem, object sync, IDirectoryEntry root, string imagePath)
    {
        var normalized = ImagePaths.Normalize(imagePath);
        // The root is returned directly, without taking the lock or querying the file system.
        if (normalized == "/") return root;

        // Directories are checked before files, so a path naming both resolves to a directory. A
        // path that is neither yields null rather than an exception.
        return SessionIo.Locked(sync, () =>
        {
            var discPath = ImagePaths.ToDisc(normalized);
            if (fileSystem.DirectoryExists(discPath))
            {
                var info = fileSystem.GetDirectoryInfo(discPath);
                return new IsoDirectoryEntry(fileSystem, discPath, info.Name, isDirectory: true, size: 0,
                    lastWriteTimeUtc: info.LastWriteTimeUtc, sync);
            }
            if (fileSystem.FileExists(discPath))
            {
                var info = fileSystem.GetFileInfo(discPath);
                return new IsoDirectoryEntry(fileSystem, discPath, info.Name, isDirectory: false, size: info.Length,
                    lastWriteTimeUtc: info.LastWriteTimeUtc, sync);
            }
            // The cast gives the lambda a nullable entry type that both branches can return.
            return (IDirectoryEntry?)null;
        });
    }

    /// <summary>
    /// Unlike Find, which returns null, a missing path here becomes a FileNotFoundException before
    /// any extraction starts.
    /// </summary>
    public void Extract(string imagePath, string destinationDirectory, IJobContext? job = null) =>
        ImageSessionExtensions.ExtractEntry(Find(imagePath) ?? throw new FileNotFoundException($"'{imagePath}' was not found in the image."), destinationDirectory, job);

    /// <summary>
    /// The reader is disposed before the stream it reads from. A stream passed in with ownStream
    /// false is left open for the caller.
    /// </summary>
    public void Dispose()
    {
        _ownedReader?.Dispose();
        if (_ownStream)
            _stream.Dispose();
    }

    /// <summary>
    /// Whitespace-only values are skipped as well as null and empty ones. If every value is blank,
    /// the result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
