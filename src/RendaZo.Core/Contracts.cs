namespace RendaZo.Core;

/// <summary>Progress and cancellation handed to long-running work.</summary>
public interface IJobContext
{
    CancellationToken CancellationToken { get; }
    void Report(double percent, string message, long bytesDone = 0, long bytesTotal = 0);
}

public static class JobContextExtensions
{
    /// <summary>A do-nothing context stands in for null, so engines never test for one.</summary>
    public static IJobContext OrNull(this IJobContext? job) => job ?? NullJobContext.Instance;

    public static void ThrowIfCancellationRequested(this IJobContext job) =>
        job.CancellationToken.ThrowIfCancellationRequested();

    private sealed class NullJobContext : IJobContext
    {
        public static readonly NullJobContext Instance = new();
        public CancellationToken CancellationToken => CancellationToken.None;
        public void Report(double percent, string message, long bytesDone = 0, long bytesTotal = 0) { }
    }
}

/// <summary>Job states in order; everything up to Running counts as still active.</summary>
public enum JobStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Canceled
}

/// <summary>A file or folder inside an image, a composition or the host.</summary>
public interface IDirectoryEntry
{
    string Name { get; }
    string FullPath { get; }
    bool IsDirectory { get; }
    long Size { get; }
    DateTime? LastWriteTimeUtc { get; }
    IEnumerable<IDirectoryEntry> GetChildren();
    IEnumerable<IDirectoryEntry> GetDirectories() => GetChildren().Where(child => child.IsDirectory);
    /// <summary>Opens the file's data; a non-negative <paramref name="maxBytes"/> reads only that prefix.</summary>
    Stream OpenRead(long maxBytes = -1);
}

/// <summary>Byte-level access to a raw sector image.</summary>
public interface IRawImageAccess
{
    int SectorSize { get; }
    long Length { get; }
    int Read(long offset, byte[] buffer, int index, int count);
}

/// <summary>An open image: its description, its tree and extraction.</summary>
public interface IImageSession : IDisposable
{
    string SourcePath { get; }
    string FormatName { get; }
    ImageInfo Info { get; }
    IDirectoryEntry Root { get; }
    IDirectoryEntry? Find(string imagePath);
    void Extract(string imagePath, string destinationDirectory, IJobContext? job = null);
}

/// <summary>One image format: what it opens and, where it can, creates.</summary>
public interface IImageFormat
{
    string Name { get; }
    IReadOnlyList<string> Extensions { get; }
    bool CanCreate { get; }
    bool CanOpen(string path);
    IImageSession Open(string path);
    void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null);
}

public sealed class ImageInfo
{
    public string VolumeLabel { get; init; } = "";
    public bool HasIso9660 { get; init; }
    public bool HasJoliet { get; init; }
    public bool HasUdf { get; init; }
    public bool HasElTorito { get; init; }
    public long ImageSize { get; init; }
    public string? FileSystem { get; init; }
    public string? BootDescription { get; init; }
    public string? Notes { get; init; }
}

/// <summary>One folder or file of a new image: where it goes and where its data comes from.</summary>
public sealed record ImageCreateItem(string ImagePath, IDirectoryEntry Entry);

/// <summary>Everything a writer needs to build an image.</summary>
public sealed class ImageCreateRequest
{
    public string VolumeLabel { get; init; } = "CDROM";
    public bool UseJoliet { get; init; } = true;
    public bool UseUdf { get; init; }
    public string? BootImagePath { get; init; }
    public bool Compress { get; init; }
    public string? Password { get; init; }
    /// <summary>Split size in bytes; 0 writes one file.</summary>
    public long VolumeSize { get; init; }
    public bool RawMode12352 { get; init; }
    public IReadOnlyList<ImageCreateItem> Items { get; init; } = [];
}

public sealed class ImageFormatException : Exception
{
    public ImageFormatException(string message) : base(message) { }
    public ImageFormatException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>The formats the program knows, in the order they are asked.</summary>
public sealed class ImageFormatRegistry
{
    private readonly List<IImageFormat> _formats = [];

    public IReadOnlyList<IImageFormat> Formats => _formats;

    public void Register(IImageFormat format) => _formats.Add(format);

    /// <summary>The first registered format that accepts the path, else null.</summary>
    public IImageFormat? FindForPath(string path) => _formats.FirstOrDefault(format => format.CanOpen(path));

    public IImageFormat Require(string path) =>
        FindForPath(path) ?? throw new ImageFormatException($"No supported image format recognises '{path}'.");

    /// <summary>The creating format whose extensions hold the output's extension.</summary>
    public IImageFormat RequireCreator(string outputPath)
    {
        var extension = Path.GetExtension(outputPath);
        return _formats.FirstOrDefault(format => format.CanCreate &&
                   format.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
               ?? throw new ImageFormatException($"No format can create '{extension}' images.");
    }
}

/// <summary>Mounts ISO files as drives.</summary>
public interface IIsoMounter
{
    MountResult Mount(string isoPath, string? preferredLetter = null);
    void Dismount(string isoPathOrLetter);
    void DismountAll();
    IReadOnlyList<MountedImage> List();
}

public sealed class MountResult
{
    /// <summary>The file that was mounted: the image itself or its converted ISO.</summary>
    public string ImagePath { get; init; } = "";
    public string? DriveLetter { get; init; }
    /// <summary>The image the user asked for.</summary>
    public string? SourcePath { get; init; }
    public string Backend { get; init; } = "";
}

public sealed class MountedImage
{
    public string ImagePath { get; init; } = "";
    public string? DevicePath { get; init; }
    public string? DriveLetter { get; init; }
}
