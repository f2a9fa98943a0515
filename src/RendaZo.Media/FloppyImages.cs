using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using RendaZo.Core;

namespace RendaZo.Media;

/// <summary>
/// 1.44 MB floppy images: a blank FAT12 image, and raw copies from and to a floppy drive
/// through its volume device (\\.\A:, Windows only).
/// </summary>
public static class FloppyImages
{
    private const int SectorSize = 512;
    private const int TotalSectors = 2880; // 80 tracks × 2 heads × 18 sectors
    private const int SectorsPerFat = 9;
    private const int RootEntries = 224;
    private const byte MediaDescriptor = 0xF0; // 3.5" 1.44 MB

    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuffer, int inSize, IntPtr outBuffer, int outSize, out int returned, IntPtr overlapped);

    /// <summary>Floppy drive letters such as "A:"; empty off Windows.</summary>
    public static IReadOnlyList<string> FloppyLetters()
    {
        if (!OperatingSystem.IsWindows()) return [];
        // Windows keeps A: and B: for floppy drives; a USB stick is removable too but never gets
        // those letters.
        return DriveInfo.GetDrives()
            .Where(drive => drive.DriveType == DriveType.Removable)
            .Select(drive => drive.Name.TrimEnd('\\').ToUpperInvariant())
            .Where(letter => letter is "A:" or "B:")
            .ToArray();
    }

    /// <summary>Writes an empty, FAT12-formatted 1.44 MB image: boot sector with BPB, two FATs, empty root directory.</summary>
    public static void CreateBlank(string dest, IJobContext? job)
    {
        var image = new byte[TotalSectors * SectorSize];
        var boot = image.AsSpan(0, SectorSize);
        // A short jump over the BPB to the boot code, as every FAT boot sector starts.
        boot[0] = 0xEB; boot[1] = 0x3C; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], SectorSize);
        boot[13] = 1; // sectors per cluster
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 1); // reserved sectors: the boot sector
        boot[16] = 2; // FAT copies
        BinaryPrimitives.WriteUInt16LittleEndian(boot[17..], RootEntries);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[19..], TotalSectors);
        boot[21] = MediaDescriptor;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[22..], SectorsPerFat);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[24..], 18); // sectors per track
        BinaryPrimitives.WriteUInt16LittleEndian(boot[26..], 2); // heads
        // Extended BPB: drive 0 (first floppy), signature 0x29, serial, label and type.
        boot[38] = 0x29;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[39..], (uint)Random.Shared.Next());
        Encoding.ASCII.GetBytes("NO NAME    ").CopyTo(boot[43..]);
        Encoding.ASCII.GetBytes("FAT12   ").CopyTo(boot[54..]);
        // The disk is not bootable: int 18h hands boot back to the BIOS, then halt.
        new byte[] { 0xCD, 0x18, 0xF4, 0xEB, 0xFD }.CopyTo(boot[62..]);
        boot[510] = 0x55; boot[511] = 0xAA;

        // Entries 0 and 1 of each FAT hold the media descriptor and an end-of-chain mark; every
        // other cluster is free.
        for (var fat = 0; fat < 2; fat++)
        {
            var offset = (1 + fat * SectorsPerFat) * SectorSize;
            image[offset] = MediaDescriptor;
            image[offset + 1] = 0xFF;
            image[offset + 2] = 0xFF;
        }
        // The root directory (sectors 19–32) and the data area stay zero: empty.

        using var output = File.Create(dest);
        StreamCopy.Copy(new MemoryStream(image), output, image.Length, job.OrNull(), "Writing floppy image");
    }

    /// <summary>Reads the whole floppy in <paramref name="drive"/> into an image file.</summary>
    public static void CopyDriveToImage(string drive, string dest, IJobContext? job)
    {
        using var device = new FileStream(DevicePath(drive), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The file is written at dest itself, overwriting, because the caller opens dest next.
        using var output = File.Create(dest);
        StreamCopy.Copy(device, output, device.CanSeek ? device.Length : null, job.OrNull(), "Reading floppy");
    }

    /// <summary>Writes an image sector for sector onto the floppy in <paramref name="drive"/>.</summary>
    public static void WriteImageToDrive(string source, string drive, IJobContext? job)
    {
        using var input = File.OpenRead(source);
        using var device = new FileStream(DevicePath(drive), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Windows refuses raw writes over a mounted file system, so the volume is locked and
        // dismounted first; both hold until the handle closes.
        if (OperatingSystem.IsWindows())
        {
            if (!DeviceIoControl(device.SafeFileHandle, FsctlLockVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
                throw new ImageFormatException($"Drive {drive} is in use (error {Marshal.GetLastPInvokeError()}).");
            DeviceIoControl(device.SafeFileHandle, FsctlDismountVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
        }
        StreamCopy.Copy(input, device, input.Length, job.OrNull(), "Writing floppy");
    }

    /// <summary>"A:" gives the raw volume device \\.\A:.</summary>
    private static string DevicePath(string drive) =>
        DriveLetterAllocator.Normalize(drive) is { } letter
            ? @"\\.\" + letter
            : throw new ImageFormatException($"'{drive}' is not a drive letter.");
}
