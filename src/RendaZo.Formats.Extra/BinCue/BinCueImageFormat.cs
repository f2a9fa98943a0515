using RendaZo.Core;
using RendaZo.Formats.Extra;
using RendaZo.Formats.Iso;

namespace RendaZo.Formats.BinCue;

/// <summary>
/// BIN/CUE images: a cue sheet naming a sector file, or a lone .bin. The first data track is read
/// through a cooked 2048-byte view as ISO9660/UDF; new images are written as one MODE1/2048 or
/// MODE1/2352 track.
/// </summary>
public sealed class BinCueImageFormat : IImageFormat
{
    public string Name => "BIN/CUE";

    public IReadOnlyList<string> Extensions { get; } = [".cue", ".bin"];

    public bool CanCreate => true;

    public bool CanOpen(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            if (IsCue(path))
            {
                // Reading the sheet fails when it names no data track or its data file is missing.
                CueSheet.ReadDataTrack(path);
                return true;
            }
            if (!Path.GetExtension(path).Equals(".bin", StringComparison.OrdinalIgnoreCase)) return false;
            using var stream = File.OpenRead(path);
            return OpticalLayoutDetector.Detect(stream) is not null;
        }
        catch (ImageFormatException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public IImageSession Open(string path) => OpenTrack(path);

    /// <summary>
    /// Builds the ISO9660 image from the request, then writes <c>&lt;name&gt;.bin</c> beside the
    /// sheet and the sheet naming it, so <see cref="ImageOutput.Replace"/> can move the pair.
    /// </summary>
    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null)
    {
        var binPath = Path.ChangeExtension(outputPath, ".bin");
        if (!request.RawMode12352)
        {
            // A MODE1/2048 track is the ISO itself, so it is built in place.
            IsoWriter.Write(binPath, request, job);
            WriteSheet(outputPath, binPath, rawMode12352: false);
            return;
        }

        // Raw sectors are made from a finished ISO, built under a hidden name beside the output.
        var iso = Path.ChangeExtension(ImageOutput.StagingPath(outputPath), ".iso");
        try
        {
            IsoWriter.Write(iso, request, job);
            using var source = File.OpenRead(iso);
            Write(source, outputPath, rawMode12352: true, job);
        }
        finally
        {
            ImageOutput.TryDelete(iso);
        }
    }

    /// <summary>Streams the cooked data track of a .cue or .bin out as a plain ISO.</summary>
    public static void ConvertToIso(string inputPath, string outputPath, IJobContext? job = null)
    {
        using var session = OpenTrack(inputPath);
        var source = session.BaseStream;
        source.Position = 0;
        using var output = File.Create(outputPath);
        StreamCopy.Copy(source, output, source.Length, job.OrNull());
    }

    /// <summary>Writes an ISO, or the data track of a BIN/CUE image, as a new BIN/CUE pair.</summary>
    public static void ConvertToBinCue(string inputPath, string outputPath, IJobContext? job = null, bool rawMode12352 = false)
    {
        using var session = IsCue(inputPath) || Path.GetExtension(inputPath).Equals(".bin", StringComparison.OrdinalIgnoreCase)
            ? OpenTrack(inputPath)
            : IsoImageSession.Open(inputPath);
        var source = session.BaseStream;
        source.Position = 0;
        Write(source, outputPath, rawMode12352, job);
    }

    private static bool IsCue(string path) => Path.GetExtension(path).Equals(".cue", StringComparison.OrdinalIgnoreCase);

    private static IsoImageSession OpenTrack(string path)
    {
        var track = IsCue(path) ? CueSheet.ReadDataTrack(path) : null;
        var raw = File.OpenRead(track?.DataPath ?? path);
        try
        {
            var layout = track?.Layout ?? OpticalLayoutDetector.Detect(raw)
                ?? throw new ImageFormatException($"'{path}' does not contain a readable data track.");
            // The view owns the sector file, and the session the view.
            var cooked = new CookedSectorStream(raw, layout.RawSectorSize, layout.UserOffset, layout.UserSize,
                layout.StartRawOffset, layout.CookedLength, ownRaw: true);
            return IsoImageSession.Open(path, cooked, ownStream: true);
        }
        catch
        {
            raw.Dispose();
            throw;
        }
    }

    /// <summary>Writes the cooked 2048-byte sectors of <paramref name="cooked"/> as the .bin, then the sheet.</summary>
    private static void Write(Stream cooked, string outputPath, bool rawMode12352, IJobContext? job)
    {
        var context = job.OrNull();
        var binPath = Path.ChangeExtension(outputPath, ".bin");
        using (var bin = File.Create(binPath))
        {
            if (rawMode12352) WriteRawSectors(cooked, bin, context);
            else StreamCopy.Copy(cooked, bin, cooked.Length - cooked.Position, context);
        }
        WriteSheet(outputPath, binPath, rawMode12352);
    }

    private static void WriteRawSectors(Stream cooked, Stream bin, IJobContext job)
    {
        const int batch = 32;
        var user = new byte[batch * Mode1Sector.UserSize];
        var raw = new byte[batch * Mode1Sector.Size];
        // A partial last sector is padded with zeros.
        var sectors = (cooked.Length - cooked.Position + Mode1Sector.UserSize - 1) / Mode1Sector.UserSize;
        for (long lba = 0; lba < sectors;)
        {
            job.ThrowIfCancellationRequested();
            var count = (int)Math.Min(batch, sectors - lba);
            Array.Clear(user);
            cooked.ReadAtLeast(user.AsSpan(0, count * Mode1Sector.UserSize), count * Mode1Sector.UserSize, throwOnEndOfStream: false);
            for (var i = 0; i < count; i++)
                Mode1Sector.Encode(lba + i, user.AsSpan(i * Mode1Sector.UserSize, Mode1Sector.UserSize), raw.AsSpan(i * Mode1Sector.Size, Mode1Sector.Size));
            bin.Write(raw, 0, count * Mode1Sector.Size);
            lba += count;
            job.Report(lba * 100.0 / sectors, JobMessages.Copying, lba * Mode1Sector.Size, sectors * Mode1Sector.Size);
        }
    }

    /// <summary>One data track over the whole .bin; the FILE name is quoted so Replace can rewrite it.</summary>
    private static void WriteSheet(string outputPath, string binPath, bool rawMode12352) =>
        File.WriteAllText(Path.ChangeExtension(outputPath, ".cue"),
            $"FILE \"{Path.GetFileName(binPath)}\" BINARY\r\n" +
            $"  TRACK 01 {(rawMode12352 ? "MODE1/2352" : "MODE1/2048")}\r\n" +
            "    INDEX 01 00:00:00\r\n");
}
