using RendaZo.Core;
using RendaZo.Formats.Iso;

namespace RendaZo.Formats.Extra;

/// <summary>
/// Mode1/2352 and Mode1/2448 sector dumps (Nero .nrg, Alcohol .mdf/.mds, CloneCD .ccd, generic raw .img).
/// </summary>
/// <remarks>
/// The ISO filesystem is unchanged, only the sectors it sits in are wider than 2048 bytes.
/// Reads go through <see cref="CookedSectorStream"/>, so the ISO layer and everything above it see
/// a plain 2048-byte image and the optical image is never materialised.
/// </remarks>
public sealed class OpticalDumpFormat : IImageFormat
{
    public string Name => "Optical dump";

    public IReadOnlyList<string> Extensions { get; } = [".nrg", ".mdf", ".mds", ".ccd", ".img"];
    public bool CanCreate => false;

    public bool CanOpen(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        var extension = Path.GetExtension(path);

        // These are control files whose payload lives in a companion .img/.bin/.iso; handing the
        // .ccd itself to ISO parsing would look at the descriptor's magic and reject it.
        if (extension.Equals(".ccd", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".mds", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // A descriptor is accepted only if its companion data file exists; a missing
                // companion throws inside the resolver and is reported as not openable.
                return File.Exists(ResolveCompanionImage(path));
            }
            catch (ImageFormatException)
            {
                return false;
            }
        }

        // Extensions are compared case-insensitively, so ".IMG" and ".img" are treated alike.
        if (!Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // An .img that already carries the ISO signature is left to other formats.
        if (extension.Equals(".img", StringComparison.OrdinalIgnoreCase) && IsoProbe.HasSignature(path))
        {
            // An .img whose signature is already visible is a plain ISO, and declining it here
            // leaves it to the plain ISO handler.
            return false;
        }

        // For a descriptor, detection runs on the companion file, not on the descriptor itself.
        using var stream = File.OpenRead(ResolveDumpPath(path));
        return OpticalLayoutDetector.Detect(stream) is not null;
    }

    public IImageSession Open(string path)
    {
        var stream = File.OpenRead(ResolveDumpPath(path));
        try
        {
            var layout = OpticalLayoutDetector.Detect(stream)
                ?? throw new ImageFormatException($"'{path}' does not contain a readable MODE1 data track.");

            // Detect moves the position while probing; rewinding leaves TryOpenIso a predictable
            // starting point.
            stream.Position = 0;
            if (!OpticalLayoutDetector.TryOpenIso(path, stream, out var iso, out var owned) || iso is null)
            {
                throw new ImageFormatException($"'{path}' does not contain a readable MODE1 data track.");
            }

            // Example: "Cooked MODE1 from 2352-byte sectors (user +16)."
            var notes = $"Cooked MODE1 from {layout.RawSectorSize}-byte sectors (user +{layout.UserOffset}).";
            return new OpticalDumpSession(path, iso, stream, owned, notes);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null)
        => throw new ImageFormatException("Optical dumps are read-only; convert to ISO instead.");

    /// <summary>Streams the cooked data track out as a plain 2048-byte-sector ISO.</summary>
    /// <remarks>Never materialises the whole disc, which on a real CD is 600-800 MB.</remarks>
    public static void ConvertToIso(string inputPath, string outputPath, IJobContext? job = null)
    {
        // The cast holds because Open only ever returns an OpticalDumpSession.
        using var dump = (OpticalDumpSession)new OpticalDumpFormat().Open(inputPath);
        dump.ConvertToIso(outputPath, job);
    }

    /// <summary>A .ccd or .mds is just metadata, the sectors live in a sibling file.</summary>
    private static string ResolveDumpPath(string path)
    {
        var extension = Path.GetExtension(path);
        if (!extension.Equals(".ccd", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".mds", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }
        return ResolveCompanionImage(path);
    }

    private static string ResolveCompanionImage(string descriptorPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(descriptorPath)) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(descriptorPath);
        // Candidates are tried in this order and the first existing file wins, so a sibling .mdf
        // beats a same-named .bin.
        foreach (var extension in new[] { ".mdf", ".img", ".bin", ".iso", ".nrg" })
        {
            var candidate = Path.Combine(directory, baseName + extension);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new ImageFormatException($"No image data file found for '{descriptorPath}'.");
    }
}

/// <summary>Image session over a cooked MODE1 data track.</summary>
internal sealed class OpticalDumpSession : IImageSession
{
    private readonly IsoImageSession _iso;
    private readonly List<IDisposable> _owned = [];

    public OpticalDumpSession(string sourcePath, IsoImageSession iso, Stream raw, IDisposable? cooked, string? notes = null)
    {
        SourcePath = sourcePath;
        _iso = iso;
        _owned.Add(iso);
        _owned.Add(raw);
        if (cooked is not null)
        {
            _owned.Add(cooked);
        }

        Info = new ImageInfo
        {
            VolumeLabel = iso.Info.VolumeLabel,
            HasIso9660 = iso.Info.HasIso9660,
            HasJoliet = iso.Info.HasJoliet,
            HasUdf = iso.Info.HasUdf,
            HasElTorito = iso.Info.HasElTorito,
            ImageSize = iso.Info.ImageSize,
            FileSystem = iso.Info.FileSystem ?? "ISO9660",
            BootDescription = iso.Info.BootDescription,
            Notes = notes ?? iso.Info.Notes ?? "Opened as a cooked MODE1 data track."
        };
        Root = iso.Root;
    }

    public string SourcePath { get; }
    public string FormatName => "Optical dump";
    public ImageInfo Info { get; }
    public IDirectoryEntry Root { get; }

    public IDirectoryEntry? Find(string imagePath) => _iso.Find(imagePath);

    public void Extract(string imagePath, string destinationDirectory, IJobContext? job = null)
        => _iso.Extract(imagePath, destinationDirectory, job);

    public void ConvertToIso(string outputPath, IJobContext? job)
    {
        // BaseStream is the cooked view, so the output holds only the 2048-byte user data of each
        // sector.
        var source = _iso.BaseStream;
        source.Position = 0;
        StreamCopy.CopyToFile(source, outputPath, source.CanSeek ? source.Length : (long?)null, job, "Converting optical dump to ISO");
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
/// Geometry of an optical sector dump: where each raw sector starts and where its 2048 user bytes
/// sit inside it.
/// </summary>
/// <remarks>
/// Mode1/2352 is user data +16, Mode1/2448 is +16 with subchannel at the end.
/// </remarks>
public sealed record OpticalLayout(int RawSectorSize, int UserOffset, int UserSize, long StartRawOffset, long CookedLength);

/// <summary>Discovers an optical layout from a dump stream.</summary>
public static class OpticalLayoutDetector
{
    /// <summary>
    /// Returns the layout of a dump, or null when the stream contains no ISO data track.
    /// </summary>
    public static OpticalLayout? Detect(Stream stream)
    {
        // Fewer than 17 cooked sectors cannot hold the system area plus the primary volume
        // descriptor at sector 16.
        if (!stream.CanSeek || stream.Length < 16L * 2048 + 2048)
        {
            return null;
        }

        // A cooked 2048-byte image is already what the ISO layer wants.
        if (LooksLike(stream, 2048, 0, 16 * 2048L + 1))
        {
            // Drops a trailing partial sector; a 34,900-byte file cooks to 34,816 bytes.
            return new OpticalLayout(2048, 0, 2048, 0, Align(stream.Length, 2048));
        }

        if (LooksLike(stream, 2352, 16, 16 * 2352L + 16 + 1))
        {
            // Only whole raw sectors count; 1000 sectors of 2352 bytes cook to 2,048,000 bytes.
            var cooked = stream.Length / 2352 * 2048;
            return new OpticalLayout(2352, 16, 2048, 0, cooked);
        }

        if (LooksLike(stream, 2448, 16, 16 * 2448L + 16 + 1))
        {
            var cooked = stream.Length / 2448 * 2048;
            return new OpticalLayout(2448, 16, 2048, 0, cooked);
        }

        // .nrg and friends can prepend a header or start the track mid-image; a scan finds those.
        return Scan(stream);
    }

    /// <summary>Cooked 2048-byte view of a raw dump with the given layout.</summary>
    public static Stream OpenCooked(Stream raw, OpticalLayout layout, bool ownRaw)
    {
        // A plain 2048-byte image starting at 0 is returned as the raw stream itself, so callers
        // must compare references before disposing it.
        if (layout.RawSectorSize == 2048 && layout.UserOffset == 0 && layout.StartRawOffset == 0)
        {
            raw.Position = 0;
            return raw;
        }
        return new CookedSectorStream(raw, layout.RawSectorSize, layout.UserOffset, layout.UserSize,
            layout.StartRawOffset, layout.CookedLength, ownRaw);
    }

    public static bool TryOpenIso(string displayPath, Stream raw, out IsoImageSession? session, out IDisposable? owned)
    {
        session = null;
        owned = null;
        var layout = Detect(raw);
        if (layout is null)
        {
            return false;
        }

        // ownRaw is false because the caller keeps ownership of raw and disposes it separately.
        Stream cooked = OpenCooked(raw, layout, ownRaw: false);
        cooked.Position = 0;
        var probe = IsoProbe.Inspect(cooked);
        if (!probe.IsOpticalFileSystem)
        {
            if (!ReferenceEquals(cooked, raw))
            {
                // Only a wrapper is disposed here; when cooked is raw itself, it stays open for
                // the caller.
                cooked.Dispose();
            }
            return false;
        }

        cooked.Position = 0;
        session = IsoImageSession.Open(displayPath, cooked, ownStream: true);
        // When cooked is raw itself, nothing extra is owned; the session disposes cooked itself,
        // since it owns the stream.
        owned = ReferenceEquals(cooked, raw) ? null : cooked;
        return true;
    }

    /// <summary>
    /// Searches for a "CD001" at each sector size and its data offset, within the first 4 MB
    /// where a data track can realistically start.
    /// </summary>
    private static OpticalLayout? Scan(Stream stream)
    {
        Span<byte> buffer = stackalloc byte[16];
        // The scan is capped at 4 MB, or the stream length if that is shorter.
        var scanLimit = Math.Min(stream.Length, 4L * 1024 * 1024);
        int[] sizes = [2048, 2352, 2448];
        foreach (var size in sizes)
        {
            // The raw sizes (2352 and 2448) probe at user offset 16; 2048 probes at offset 0.
            var offset = size == 2048 ? 0 : 16;

            // Track 1 sits at the start of the image, so a shallow scan finds it without
            // mistaking tail cruft for an earlier track.
            for (long sector = 0; sector * size + offset + 6 < scanLimit; sector++)
            {
                // Probes byte 1 of the candidate sector, where the magic follows the descriptor
                // type byte.
                stream.Position = sector * size + offset + 1;
                var read = stream.Read(buffer[..5]);
                if (read != 5)
                {
                    // A short read means end of stream for this sector size, so the scan moves on
                    // to the next size.
                    break;
                }

                if (buffer[0] == 0x43 && buffer[1] == 0x44 && buffer[2] == 0x30 && buffer[3] == 0x30 && buffer[4] == 0x31)
                {
                    // The magic marks sector 16 of the track, so the track begins 16 sectors
                    // earlier; a hit before sector 16 cannot be a track start and is skipped.
                    var dataSector = sector - 16;
                    if (dataSector < 0)
                    {
                        continue;
                    }

                    var start = dataSector * size;
                    // Counts whole raw sectors from the track start; a start past the end yields 0
                    // rather than a negative length.
                    var cooked = Math.Max(0L, (stream.Length - start) / size) * 2048;
                    return new OpticalLayout(size, offset, 2048, start, cooked);
                }
            }
        }

        return null;
    }

    private static bool LooksLike(Stream stream, int sectorSize, int userOffset, long magicOffset)
    {
        if (magicOffset + 5 > stream.Length)
        {
            return false;
        }

        // Raw layouts require the length to be an exact multiple of the sector size; cooked 2048
        // images may have a partial tail.
        if (sectorSize != 2048 && stream.Length % sectorSize != 0)
        {
            return false;
        }

        stream.Position = magicOffset;
        Span<byte> buffer = stackalloc byte[5];
        return stream.Read(buffer) == 5 && System.Text.Encoding.ASCII.GetString(buffer) == "CD001";
    }

    private static long Align(long length, int sectorSize) => length / sectorSize * sectorSize;
}
