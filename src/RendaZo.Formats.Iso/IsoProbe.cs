using System.Text;
using RendaZo.Core;

namespace RendaZo.Formats.Iso;

/// <summary>Signature/structure detection result for optical images.</summary>
public sealed record IsoProbeInfo(bool HasIso9660, bool HasJoliet, bool HasUdf, bool HasElTorito, string VolumeLabel)
{
    /// <summary>
    /// Joliet and El Torito alone do not make an image openable; one of the two file systems must
    /// be present.
    /// </summary>
    public bool IsOpticalFileSystem => HasIso9660 || HasUdf;
}

/// <summary>
/// Magic-byte detection for ISO/UDF/El Torito images. Never trusts file extensions.
/// </summary>
public static class IsoProbe
{
    public const int SectorSize = 2048;

    /// CD001 at descriptor sectors 16..63 (32 KB..128 KB) = ISO9660; "BEA01"/"NSR02"/"NSR03"/"TEA01" there = UDF;
    /// boot-record volume descriptor (type 0, identifier "EL TORITO SPECIFICATION") = El Torito.
    public static bool HasSignature(string path)
    {
        using var stream = File.OpenRead(path);
        return Inspect(stream).IsOpticalFileSystem;
    }

    public static IsoProbeInfo Inspect(string path)
    {
        using var stream = File.OpenRead(path);
        return Inspect(stream);
    }

    /// <summary>
    /// A stream shorter than sector 16 plus 6 bytes (32774) cannot hold a descriptor and reports
    /// nothing found.
    /// </summary>
    public static IsoProbeInfo Inspect(Stream stream)
    {
        if (!stream.CanSeek || stream.Length < SectorSize * 16 + 6)
            return new IsoProbeInfo(false, false, false, false, "");

        // The caller's position is restored in all cases, including on exceptions.
        long saved = stream.Position;
        try
        {
            bool iso9660 = false, joliet = false, udf = false, elTorito = false;
            string volumeLabel = "";

            var buffer = new byte[SectorSize];
            // Sector 16 is the first descriptor (16 * 2048 = 32768); the scan stops at sector 63
            // or the first short read.
            for (int sector = 16; sector < 64; sector++)
            {
                long offset = sector * (long)SectorSize;
                if (offset + 6 > stream.Length) break;
                stream.Position = offset;
                if (!TryReadExact(stream, buffer, SectorSize)) break;

                // VDS layout: [0] type, [1..5] "CD001"/"BEA01"/"NSR02"/"NSR03"/"TEA01", [6] version.
                string id = Encoding.ASCII.GetString(buffer, 1, 5);
                if (id == "CD001")
                {
                    iso9660 = true;
                    switch (buffer[0])
                    {
                        case 0: // Boot record volume descriptor
                            // Bytes 7 to 38 hold the boot system identifier; the match is a
                            // case-insensitive substring.
                            if (Encoding.ASCII.GetString(buffer, 7, 32).Trim('\0', ' ')
                                .Contains("EL TORITO", StringComparison.OrdinalIgnoreCase))
                                elTorito = true;
                            break;
                        case 1: // Primary volume descriptor
                            // Only the first primary descriptor supplies the label.
                            if (string.IsNullOrEmpty(volumeLabel))
                                volumeLabel = Encoding.ASCII.GetString(buffer, 40, 32).Trim();
                            break;
                        // Any supplementary descriptor sets Joliet; its escape sequences are not
                        // checked.
                        case 2: // Supplementary volume descriptor, treated as Joliet
                            joliet = true;
                            break;
                    }
                }
                else if (id is "BEA01" or "NSR02" or "NSR03" or "TEA01")
                {
                    udf = true;
                }
            }

            // UDF may omit the "NSR02" identifier in the VRS and rely only on the anchor volume
            // descriptor pointer at sector 256.
            if (!udf && stream.Length >= (256L + 1L) * SectorSize)
            {
                stream.Position = 256L * SectorSize;
                // Tag identifier 2 in the first two bytes of the descriptor tag, read
                // little-endian, marks the anchor.
                if (TryReadExact(stream, buffer, 16) && BitConverter.ToUInt16(buffer, 0) == 2)
                    udf = true;
            }

            return new IsoProbeInfo(iso9660, joliet, udf, elTorito, volumeLabel);
        }
        finally
        {
            stream.Position = saved;
        }
    }

    public static void EnsureOptical(string path)
    {
        if (!HasSignature(path))
            throw new ImageFormatException($"'{path}' is not an ISO9660 or UDF image.");
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked; loops until count bytes or end of stream.
    /// </summary>
    private static bool TryReadExact(Stream stream, byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}
