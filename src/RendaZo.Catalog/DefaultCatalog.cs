/*
 * Builds a registry holding one instance of each known image format, and converts one image file
 * into another by routing on the input and output extensions. Convert first tries the dedicated
 * converters on BinCueImageFormat and OpticalDumpFormat, or a plain file copy. Otherwise it opens
 * the input through the registry, turns the open session into a creation request via
 * ImageComposition, and hands that request to the creator the registry picks for the output path.
 */
using System;
using System.IO;
using System.Linq;
using RendaZo.Core;
using RendaZo.Formats.BinCue;
using RendaZo.Formats.Dsim;
using RendaZo.Formats.Extra;
using RendaZo.Formats.Iso;

namespace RendaZo.Catalog;

public static class DefaultCatalog
{
    public static ImageFormatRegistry Create()
    {
        // Each format is registered as a new instance; Convert later looks formats up in this
        // registry by path.
        var r = new ImageFormatRegistry();
        r.Register(new OpticalDriveFormat());
        r.Register(new IsoImageFormat());
        r.Register(new BinCueImageFormat());
        r.Register(new OpticalDumpFormat());
        r.Register(new ArchiveImageFormat());
        r.Register(new VirtualDiskFormat());
        r.Register(new DmgImageFormat());
        r.Register(new WimImageFormat());
        r.Register(new DsimImageFormat());
        r.Register(new PhysicalDiskFormat());
        return r;
    }

    /// <summary>
    /// Routing follows the file extensions, checked in this order: a .cue or .bin target wins first
    /// (converted directly from an ISO or a source the BIN/CUE reader can open, rebuilt otherwise),
    /// then a .cue/.bin or optical dump source to ISO, then ISO-to-ISO, then a generic rebuild.
    /// </summary>
    public static void Convert(ImageFormatRegistry registry, string input, string output, IJobContext? job,
        bool rawMode12352 = false)
    {
        var inExt = Path.GetExtension(input);
        var outExt = Path.GetExtension(output);

        // Extension checks ignore case, so converting disc.ISO to disc.CUE takes this branch and
        // then the direct converter below.
        if (outExt.Equals(".cue", StringComparison.OrdinalIgnoreCase) ||
            outExt.Equals(".bin", StringComparison.OrdinalIgnoreCase))
        {
            // The probe uses a new BinCueImageFormat rather than the registry. An .iso input is
            // sent to the direct converter even when CanOpen rejects it.
            if (new BinCueImageFormat().CanOpen(input) || inExt.Equals(".iso", StringComparison.OrdinalIgnoreCase))
            {
                BinCueImageFormat.ConvertToBinCue(input, output, job, rawMode12352);
                return;
            }

            // The session stays open until the method returns, because Create below reads the
            // composed items from it.
            using var session = registry.Require(input).Open(input);
            var cr = new ImageComposition(session).ToCreateRequest();
            // The request is copied field by field so that the caller's rawMode12352 replaces
            // whatever the composition produced; every other field passes through unchanged.
            registry.RequireCreator(output).Create(output, new ImageCreateRequest
            {
                VolumeLabel = cr.VolumeLabel,
                UseJoliet = cr.UseJoliet,
                UseUdf = cr.UseUdf,
                BootImagePath = cr.BootImagePath,
                Compress = cr.Compress,
                Password = cr.Password,
                VolumeSize = cr.VolumeSize,
                RawMode12352 = rawMode12352,
                Items = cr.Items
            }, job);
            return;
        }

        // This flag is computed once because both dump-source checks below need it.
        var toIso = outExt.Equals(".iso", StringComparison.OrdinalIgnoreCase);
        if (toIso && (inExt.Equals(".cue", StringComparison.OrdinalIgnoreCase) ||
            inExt.Equals(".bin", StringComparison.OrdinalIgnoreCase)))
        {
            BinCueImageFormat.ConvertToIso(input, output, job);
            return;
        }

        // These dump sources become ISO through their own converter; other outputs are rebuilt below.
        if (toIso && new[] { ".nrg", ".mdf", ".mds", ".ccd" }.Contains(inExt, StringComparer.OrdinalIgnoreCase))
        {
            OpticalDumpFormat.ConvertToIso(input, output, job);
            return;
        }

        if (inExt.Equals(".iso", StringComparison.OrdinalIgnoreCase) &&
            outExt.Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            // An ISO-to-ISO conversion is a byte copy that overwrites any existing output; the job
            // then gets a single progress report of 100.
            File.Copy(input, output, true);
            job.OrNull().Report(100, JobMessages.CopiedIso, 0, 0);
            return;
        }

        // An input such as .iso going to .wim, which matches no branch above, ends up here.
        using var src = registry.Require(input).Open(input);
        var cr2 = new ImageComposition(src).ToCreateRequest();
        // As in the BIN/CUE branch, only RawMode12352 differs from the composed request.
        registry.RequireCreator(output).Create(output, new ImageCreateRequest
        {
            VolumeLabel = cr2.VolumeLabel,
            UseJoliet = cr2.UseJoliet,
            UseUdf = cr2.UseUdf,
            BootImagePath = cr2.BootImagePath,
            Compress = cr2.Compress,
            Password = cr2.Password,
            VolumeSize = cr2.VolumeSize,
            RawMode12352 = rawMode12352,
            Items = cr2.Items
        }, job);
    }
}
