using RendaZo.Core;
using RendaZo.Formats.Iso;
using Microsoft.Win32.SafeHandles;

namespace RendaZo.Formats.Extra;

/// <summary>Reads a disc directly from an optical drive.</summary>
/// <remarks>
/// The ISO layer is reused unchanged. The data track is found with the same layout probe a dump
/// uses, and audio tracks are exposed as individual entries.
/// </remarks>
public sealed class OpticalDriveFormat : IImageFormat
{
    public string Name => "Optical drive";
    public IReadOnlyList<string> Extensions { get; } = [".optical"];
    public bool CanCreate => false;

    public bool CanOpen(string path)
        => OpticalDevicePath.TryNormalize(path, out _, out var letter) && OpticalDevicePath.IsCdRomLetter(letter);

    public IImageSession Open(string path)
    {
        if (!OpticalDevicePath.TryNormalize(path, out var device, out var letter))
        {
            throw new ImageFormatException($"'{path}' is not an optical drive.");
        }

        var stream = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            // One gate serialises track reads on the shared device handle.
            var gate = new object();

            // 34816 is 17 sectors of 2048 bytes (16 system-area sectors plus the volume
            // descriptor), the same minimum Detect requires; anything shorter skips straight to
            // the track list.
            if (TryLength(stream) >= 34816 &&
                OpticalLayoutDetector.TryOpenIso(device, stream, out var session, out var owned) &&
                session is not null)
            {
                // A finalized disc can have both: a data track and CDDA. The ISO filesystem is the
                // primary view, and the audio tracks appear under an /Audio folder overlaid on it.
                var audio = AudioEntries(stream, gate, "/");
                // Defaults to the ISO root and is replaced by an overlay only when audio tracks
                // exist.
                var root = session.Root;
                if (audio.Count > 0)
                {
                    // An existing "Audio" directory on the data track would collide with the
                    // overlay folder, so the overlay then takes "Audio Tracks" instead; the match
                    // ignores case.
                    var name = session.Root.GetChildren().Any(child => child.Name.Equals("Audio", StringComparison.OrdinalIgnoreCase))
                        ? "Audio Tracks" : "Audio";
                    // The audio entries are built rooted at "/" and then rebased, so each FullPath
                    // names the folder it is shown in.
                    root = new OverlayDirectoryEntry(session.Root,
                    [
                        new VirtualDirectoryEntry(name, "/" + name, Relocate(audio, "/" + name))
                    ]);
                }

                return new OpticalDriveSession(device, session, stream, owned, root,
                    $"Opened optical drive {letter} as {session.Info.FileSystem ?? "ISO9660"}.");
            }

            // Reached when the data-track probe fails, including for media shorter than 17 cooked
            // sectors.
            var tracks = TrackEntries(stream, gate);
            if (tracks.Count == 0)
            {
                throw new ImageFormatException($"Drive {letter} has no readable ISO filesystem or audio tracks. Insert a finalized disc.");
            }

            // A drive with no recognisable data FS opens as its track list, which is what a user
            // pointed at an audio CD wants to browse.
            return new OpticalDriveSession(device, null, stream, null,
                new VirtualDirectoryEntry("", "/", tracks), $"Opened optical drive {letter} as an audio / track list.");
        }
        catch
        {
            // Once a session is returned it owns the stream and disposes it; on any failure before
            // that, the handle is released here.
            stream.Dispose();
            throw;
        }
    }

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null)
        => throw new ImageFormatException("Optical drives are read-only here; copy the disc to an image first.");

    private static long TryLength(Stream stream)
    {
        try
        {
            // Non-seekable streams report 0, which sends Open to the track-list path.
            return stream.CanSeek ? stream.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException)
        {
            // A tray with no media rejects the length query; treat it as unreadable, not fatal.
            return 0;
        }
    }

    /// <summary>Per-track audio WAVs plus raw BIN halves, rooted at <paramref name="parent"/>.</summary>
    private static List<IDirectoryEntry> AudioEntries(FileStream stream, object gate, string parent)
        => CdromToc.Read(stream.SafeFileHandle)
            .Where(track => track.IsAudio)
            .SelectMany(track => EntriesFor(stream, gate, track, parent))
            .ToList();

    /// <summary>
    /// Lists every track, data and audio alike, directly under the root.
    /// </summary>
    private static List<IDirectoryEntry> TrackEntries(FileStream stream, object gate)
        => CdromToc.Read(stream.SafeFileHandle)
            .SelectMany(track => EntriesFor(stream, gate, track, "/"))
            .ToList();

    private static IEnumerable<IDirectoryEntry> EntriesFor(FileStream stream, object gate, CdromTrackInfo track, string parent)
    {
        // Avoids a doubled slash: parent "/" gives "/track01.wav", parent "/Audio" gives
        // "/Audio/track01.wav".
        var prefix = parent == "/" ? "" : parent;
        if (track.IsAudio)
        {
            // Audio tracks get two views of the same sectors, a WAV and a raw BIN; data tracks get
            // only the BIN.
            yield return new OpticalTrackEntry(stream, gate, track, $"{prefix}/track{track.Number:00}.wav", wav: true);
            yield return new OpticalTrackEntry(stream, gate, track, $"{prefix}/track{track.Number:00}.bin", wav: false);
        }
        else
        {
            yield return new OpticalTrackEntry(stream, gate, track, $"{prefix}/track{track.Number:00}.bin", wav: false);
        }
    }

    /// <summary>Rebases absolute track paths to <paramref name="parent"/> so extraction lands right.</summary>
    private static IReadOnlyList<IDirectoryEntry> Relocate(IReadOnlyList<IDirectoryEntry> entries, string parent)
        => entries.OfType<OpticalTrackEntry>()
            .Select(entry => entry.Relocate(parent + "/" + entry.Name))
            .ToArray();
}

/// <summary>Image session over an open optical drive and its decoded ISO filesystem.</summary>
internal sealed class OpticalDriveSession : IImageSession
{
    private readonly IsoImageSession? _iso;
    private readonly List<IDisposable> _owned = [];

    public OpticalDriveSession(string sourcePath, IsoImageSession? iso, Stream raw, IDisposable? cooked, IDirectoryEntry root, string? notes)
    {
        SourcePath = sourcePath;
        _iso = iso;
        Root = root;
        // Every handle added here is disposed with the session, in the order it was added.
        _owned.Add(raw);
        if (iso is not null)
        {
            // For a pure track list both iso and cooked are null and only the device stream is
            // owned.
            _owned.Add(iso);
        }
        if (cooked is not null)
        {
            _owned.Add(cooked);
        }

        Info = new ImageInfo
        {
            VolumeLabel = iso?.Info.VolumeLabel ?? Path.GetFileName(sourcePath.TrimEnd('\\')),
            HasIso9660 = iso?.Info.HasIso9660 ?? false,
            HasJoliet = iso?.Info.HasJoliet ?? false,
            HasUdf = iso?.Info.HasUdf ?? false,
            HasElTorito = iso?.Info.HasElTorito ?? false,
            ImageSize = iso?.Info.ImageSize ?? 0,
            FileSystem = iso?.Info.FileSystem ?? "CD",
            BootDescription = iso?.Info.BootDescription,
            Notes = notes
        };
    }

    public string SourcePath { get; }
    public string FormatName => "Optical drive";
    public ImageInfo Info { get; }
    public IDirectoryEntry Root { get; }

    public IDirectoryEntry? Find(string imagePath)
    {
        var normalized = ImagePaths.Normalize(imagePath);
        // The root is matched before splitting, because splitting "/" yields no parts.
        if (normalized == "/")
        {
            return Root;
        }

        IDirectoryEntry? current = Root;
        foreach (var part in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Names match case-insensitively, and the first matching child wins; a missing segment
            // ends the search with null.
            current = current.GetChildren().FirstOrDefault(child => child.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }

    public void Extract(string imagePath, string destinationDirectory, IJobContext? job = null)
    {
        // An unknown path surfaces as FileNotFoundException rather than a null entry.
        var entry = Find(imagePath) ?? throw new FileNotFoundException($"'{imagePath}' was not found in the image.");
        entry.ExtractEntry(destinationDirectory, job);
    }

    public void Dispose()
    {
        foreach (var stream in _owned)
        {
            stream.Dispose();
        }
    }
}

/// <summary>
/// One Red Book track as a live entry. Reads stream on demand from the drive, so a toc of any size
/// costs nothing to browse; only the track a caller actually opens is ever read.
/// </summary>
internal sealed class OpticalTrackEntry : IDirectoryEntry
{
    private readonly FileStream _device;
    private readonly object _gate;
    private readonly CdromTrackInfo _track;
    private readonly bool _wav;

    public OpticalTrackEntry(FileStream device, object gate, CdromTrackInfo track, string fullPath, bool wav)
    {
        _device = device;
        _gate = gate;
        _track = track;
        _wav = wav;
        FullPath = fullPath;
        Name = ImagePaths.GetName(fullPath);
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory => false;
    /// <summary>
    /// WAV views are 44 bytes longer than the raw sectors because of the header; 1000 sectors give
    /// 2,352,000 raw bytes and 2,352,044 as WAV.
    /// </summary>
    public long Size => RawSize + (_wav ? 44 : 0);
    public DateTime? LastWriteTimeUtc => null;

    /// <summary>
    /// Raw sectors are 2352 bytes.
    /// </summary>
    private long RawSize => _track.SectorCount * 2352;
    public IEnumerable<IDirectoryEntry> GetChildren() => Array.Empty<IDirectoryEntry>();

    /// <summary>
    /// Shares the device handle and gate, so relocated entries still serialise their reads with
    /// every other track.
    /// </summary>
    public OpticalTrackEntry Relocate(string fullPath)
        => new(_device, _gate, _track, fullPath, _wav);

    public Stream OpenRead(long maxBytes = -1)
    {
        // Each call opens a fresh reader over the shared handle; the gate is what keeps concurrent
        // reads from interleaving.
        Stream raw = new CdromRawStream(_device.SafeFileHandle, _gate, _track.StartLba, _track.SectorCount,
            _track.IsAudio ? 2 : 0);
        Stream view = _wav ? new WavPcmStream(raw) : raw;
        // A negative maxBytes means no limit.
        return maxBytes >= 0 ? SessionIo.Limit(view, maxBytes) : view;
    }
}
