/*
 * Looks for an El Torito boot record among the ISO volume descriptors and summarises the start of
 * its boot catalog as one line, returning null when none is found; the caller's stream position is
 * restored in every case.
 */
using System.Text;

namespace RendaZo.Formats.Iso;

/// <summary>Summarises an El Torito boot record on an ISO if present.</summary>
public static class ElTorito
{
    public static string? Describe(Stream stream)
    {
        // Needs a seekable stream long enough to hold the system area plus two sectors, otherwise
        // there is nothing to probe.
        if (!stream.CanSeek || stream.Length < 32768 + IsoProbe.SectorSize * 2) return null;
        long old = stream.Position;
        try
        {
            byte[] vd = new byte[IsoProbe.SectorSize];
            for (int lba = 17; lba < 32; lba++)
            {
                long o = lba * (long)IsoProbe.SectorSize;
                if (o + 75 > stream.Length) break;
                stream.Position = o;
                if (stream.Read(vd, 0, vd.Length) < 75) break;
                // Only descriptors of type 0, the boot record, that carry the standard identifier
                // are considered.
                if (vd[0] != 0) continue;
                if (Encoding.ASCII.GetString(vd, 1, 5) != "CD001") continue;
                string signature = Encoding.ASCII.GetString(vd, 7, 24);
                if (!signature.Contains("EL TORITO", StringComparison.OrdinalIgnoreCase)) continue;
                int catalog = BitConverter.ToInt32(vd, 71);
                if (catalog <= 0) return "El Torito catalog is missing.";
                stream.Position = catalog * (long)IsoProbe.SectorSize;
                byte[] validation = new byte[64];
                if (stream.Read(validation, 0, validation.Length) < 64) return "El Torito";
                // The catalog's first 32 bytes are the validation entry, with the platform at byte
                // 1; bytes 32 onward are the default entry, which supplies the remaining fields.
                string platform = validation[1] switch { 0 => "BIOS x86", 1 => "PowerPC", 2 => "Mac", 0xEF => "UEFI", _ => $"platform 0x{validation[1]:X2}" };
                bool bootable = validation[32] == 0x88;
                string emulation = validation[33] switch { 0 => "no emulation", 1 => "1.2M floppy", 2 => "1.44M floppy", 3 => "2.88M floppy", 4 => "hard disk", _ => $"media 0x{validation[33]:X2}" };
                ushort sectorCount = BitConverter.ToUInt16(validation, 38);
                int imageLba = BitConverter.ToInt32(validation, 40);
                return $"{(bootable ? "Bootable" : "Not bootable")} El Torito ({platform}, {emulation}, {sectorCount} sectors @ LBA {imageLba})";
            }
            return null;
        }
        finally { stream.Position = old; }
    }
}
