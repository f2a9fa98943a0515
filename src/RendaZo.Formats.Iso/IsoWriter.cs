/*
 * Builds a disc image from an ImageCreateRequest. UDF requests go to ImapiUdfWriter, and all
 * others go to a DiscUtils CDBuilder that receives directories, streamed file contents and an
 * optional no-emulation boot image. Progress runs from 0 to 40 while items are added, is 70 before
 * the build and 100 at the end. Source streams opened for the build stay open until the build
 * finishes and are disposed in the finally block.
 */
using RendaZo.Core;
using DiscUtils.Iso9660;

namespace RendaZo.Formats.Iso;

internal static class IsoWriter
{
    public static void Write(string outputPath, ImageCreateRequest request, IJobContext? job)
    {
        var context = job.OrNull();
        context.ThrowIfCancellationRequested();

        if (request.UseUdf)
        {
            ImapiUdfWriter.Write(outputPath, request, context);
            return;
        }

        WriteIso9660(outputPath, request, context);
    }

    /// <summary>
    /// ISO9660 writer, used for the ISO9660-only mode. Directories are added as directories and
    /// files are streamed from their source entries; an optional boot image is added without emulation.
    /// </summary>
    internal static void WriteIso9660(string outputPath, ImageCreateRequest request, IJobContext job)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        Directory.CreateDirectory(directory ?? ".");
        // CDBuilder reads the added streams when Build runs, so each stream must outlive the loop.
        // They are closed only in the finally block.
        var buildStreams = new List<Stream>();
        try
        {
            var builder = new CDBuilder
            {
                UseJoliet = request.UseJoliet,
                VolumeIdentifier = SanitizeVolumeLabel(request.VolumeLabel)
            };

            var items = request.Items;
            // Math.Max prevents a division by zero on an empty item list. For example, with 4
            // items the third reports 3 * 40 / 4 = 30 percent.
            int total = Math.Max(1, items.Count);
            int done = 0;

            foreach (var item in items)
            {
                job.ThrowIfCancellationRequested();
                done++;
                job.Report(done * 40.0 / total, JobMessages.Adding(item.ImagePath), done, total);

                // Leading backslashes are stripped from the disc path, and an item that maps to an
                // empty path (the root) is skipped.
                string discPath = ImagePaths.ToDisc(item.ImagePath).TrimStart('\\');
                if (discPath.Length == 0) continue;

                if (item.Entry.IsDirectory)
                {
                    builder.AddDirectory(discPath);
                }
                else
                {
                    Stream content = item.Entry.OpenRead();
                    buildStreams.Add(content);
                    builder.AddFile(discPath, content);
                }
            }

            if (!string.IsNullOrWhiteSpace(request.BootImagePath))
            {
                if (!File.Exists(request.BootImagePath))
                    throw new FileNotFoundException("Boot image not found.", request.BootImagePath);
                var boot = File.OpenRead(request.BootImagePath);
                buildStreams.Add(boot);
                // The boot stream is registered for disposal alongside the file streams, and the
                // boot image is added without emulation and with a load segment of 0.
                builder.SetBootImage(boot, BootDeviceEmulation.NoEmulation, 0);
            }

            job.Report(70, JobMessages.WritingIso);
            // Build to a sibling temp file and swap it in on success, so an existing image
            // is never half-overwritten.
            string temp = outputPath + ".tmp";
            try
            {
                builder.Build(temp);
                // If either the build or the swap fails, the temp file is deleted and the original
                // error is rethrown.
                ImageOutput.Replace(temp, outputPath);
            }
            catch
            {
                ImageOutput.TryDelete(temp);
                throw;
            }
            job.Report(100, JobMessages.IsoCreated, new FileInfo(outputPath).Length, new FileInfo(outputPath).Length);
        }
        finally
        {
            foreach (var s in buildStreams) s.Dispose();
        }
    }

    /// <summary>
    /// For example, " my disc.v2 " becomes "MY_DISC_V2". Characters other than ASCII letters,
    /// digits, '-' and '_' turn into '_'. The result is cut to 32 characters, outer underscores are
    /// trimmed, and an empty result falls back to "CDROM".
    /// </summary>
    internal static string SanitizeVolumeLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "CDROM";
        // ISO9660/UDF d-characters: keep it simple and uppercase ASCII.
        var cleaned = new string(label.Trim().ToUpperInvariant()
            .Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_')
            .Take(32).ToArray()).Trim('_');
        return string.IsNullOrEmpty(cleaned) ? "CDROM" : cleaned;
    }
}
