using System.Security.Cryptography;
using System.Text;
using RendaZo.Core;

namespace RendaZo.Formats.Dsim;

/// <summary>Writes a DSIM image from a create request, streaming each file in chunks.</summary>
internal static class DsimWriter
{
    public static void Write(string outputPath, ImageCreateRequest request, IJobContext? job)
    {
        var context = job.OrNull();
        context.ThrowIfCancellationRequested();
        if (request.VolumeSize is > 0 and < DsimHeader.Size)
            throw new ImageFormatException($"A DSIM volume must hold at least {DsimHeader.Size} bytes.");

        // Written beside the output and swapped in on success, volumes included, so an existing
        // image is never half-overwritten.
        var staging = ImageOutput.StagingPath(outputPath);
        try
        {
            var total = WriteVolumes(staging, request, context);
            ImageOutput.Replace(staging, outputPath);
            context.Report(100, JobMessages.DsimCreated, total, total);
        }
        catch
        {
            ImageOutput.TryDelete(staging);
            throw;
        }
    }

    /// <summary>Writes every volume and returns the image's total size.</summary>
    private static long WriteVolumes(string path, ImageCreateRequest request, IJobContext job)
    {
        var encrypted = !string.IsNullOrEmpty(request.Password);
        var header = new DsimHeader
        {
            Flags = (byte)((request.Compress ? DsimHeader.FlagZstd : 0) | (encrypted ? DsimHeader.FlagAesGcm : 0)),
            Rounds = encrypted ? DsimCodec.DefaultRounds : 0,
            VolumeSize = request.VolumeSize,
            Salt = encrypted ? RandomNumberGenerator.GetBytes(16) : new byte[16]
        };
        var codec = new DsimCodec(header, request.Password);
        var total = request.Items.Where(item => !item.Entry.IsDirectory).Sum(item => item.Entry.Size);
        long done = 0;

        using var output = new DsimVolumeWriter(path, request.VolumeSize);
        // Unfinished until the index is written: a zero index offset marks a broken write.
        output.Write(header.ToBytes());
        var index = new List<(string Path, bool IsDirectory, long Size, DateTime? Time, long Offset)>();
        var buffer = new byte[DsimHeader.ChunkSize];
        foreach (var item in request.Items)
        {
            job.ThrowIfCancellationRequested();
            var imagePath = ImagePaths.Normalize(item.ImagePath);
            if (imagePath == "/") continue;
            var message = JobMessages.Packing(imagePath);
            job.Report(Percent(done, total), message, done, total);
            if (item.Entry.IsDirectory)
            {
                index.Add((imagePath, true, 0, item.Entry.LastWriteTimeUtc, 0));
                continue;
            }

            var first = output.Position;
            long size = 0;
            using (var source = item.Entry.OpenRead())
            {
                int read;
                while ((read = source.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
                {
                    job.ThrowIfCancellationRequested();
                    output.WriteRecord(codec.Seal(buffer.AsSpan(0, read), output.Position));
                    size += read;
                    done += read;
                    job.Report(Percent(done, total), message, done, total);
                }
            }
            index.Add((imagePath, false, size, item.Entry.LastWriteTimeUtc, first));
        }

        job.Report(95, JobMessages.WritingDsim, done, total);
        var listing = new MemoryStream();
        using (var writer = new BinaryWriter(listing, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(request.VolumeLabel ?? "");
            writer.Write(index.Count);
            foreach (var entry in index)
            {
                writer.Write(entry.Path);
                writer.Write(entry.IsDirectory);
                writer.Write(entry.Size);
                writer.Write(entry.Time?.ToUniversalTime().Ticks ?? 0);
                writer.Write(entry.Offset);
            }
        }
        header.IndexOffset = output.WriteRecord(codec.Seal(listing.ToArray(), output.Position));
        header.VolumeCount = output.VolumeCount;
        output.FinishHeader(header);
        return output.Position;
    }

    /// <summary>Packing covers 0 to 95 percent, by bytes.</summary>
    private static double Percent(long done, long total) => total == 0 ? 0 : done * 95.0 / total;
}
