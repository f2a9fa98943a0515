/*
 * Works with removable USB drives in four ways: copying an ISO's files onto a volume, raw-writing
 * an image to a physical drive, backing a drive up to a file, and applying a Windows image with
 * DISM. Operations addressed by drive letter first pass EnsureRemovable, and formatting also
 * refuses the system drive. Progress and cancellation go through the optional job context.
 * External tools (format.com, dism.exe, bcdboot, bootsect) run through ProcessRunner, so a nonzero
 * exit surfaces as ImageFormatException.
 */
using System.Linq;
using RendaZo.Core;

namespace RendaZo.Media;

public sealed class RemovableDriveInfo
{
    public required string Letter { get; init; }
    public required string Label { get; init; }
    public required long Size { get; init; }
}

public sealed class UsbWriter
{
    /// <summary>
    /// Lists only removable drives that are ready; the letter drops its trailing backslash ("E:"),
    /// and a blank label shows as "USB".
    /// </summary>
    public IReadOnlyList<RemovableDriveInfo> ListRemovable() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => new RemovableDriveInfo
            {
                Letter = d.Name.TrimEnd('\\'),
                Label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "USB" : d.VolumeLabel,
                Size = d.TotalSize
            })
            .ToArray();

    public void WriteBootableFromIso(string isoPath, string driveLetter, IJobContext? job, bool formatFirst = false)
    {
        var ctx = job.OrNull();
        EnsureRemovable(driveLetter);
        // root is the drive root with exactly one trailing backslash, so "E:" and "E:\" both
        // become "E:\".
        var root = driveLetter.TrimEnd('\\') + "\\";
        if (formatFirst)
        {
            ctx.Report(2, JobMessages.FormatFat32);
            FormatVolume(driveLetter, "FAT32", "RENDAZO");
        }
        if (!Directory.Exists(root)) throw new ImageFormatException($"Drive {driveLetter} is not available.");

        ctx.Report(5, JobMessages.OpeningIso);
        using var iso = Formats.Iso.IsoImageSession.Open(isoPath);
        var files = iso.Root.FlattenFiles().ToList();
        // Copy progress spans 0-90%; with files of 300 and 700 bytes the reports are 27 then 90.
        // Math.Max keeps the total at least 1, so an ISO with no data does not divide by zero.
        var total = Math.Max(1, files.Sum(f => f.Size));
        long copied = 0;
        foreach (var file in files)
        {
            // Cancellation is checked between files, not inside one.
            ctx.ThrowIfCancellationRequested();
            var destination = SafePaths.CombineUnder(root, file.FullPath.TrimStart('/'));
            using var stream = file.OpenRead();
            StreamCopy.CopyToFile(stream, destination, file.Size, ctx, $"Writing {file.FullPath}");
            copied += file.Size;
            ctx.Report(copied * 90.0 / total, JobMessages.WritingFile(file.FullPath), copied, total);
        }
        // Boot setup runs only after every file is copied, and its failures are reported rather
        // than thrown.
        TryMakeBootable(root, ctx);
        ctx.Report(100, JobMessages.UsbReady);
    }

    public void RawWriteImage(string imagePath, string physicalDrive, IJobContext? job)
    {
        var ctx = job.OrNull();
        using var input = File.OpenRead(imagePath);
        // Takes a device path such as \\.\PhysicalDrive1 rather than a drive letter, and copies
        // the image's full length onto it from the start.
        using var output = new FileStream(physicalDrive, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        StreamCopy.Copy(input, output, input.Length, ctx, "Writing USB image");
    }

    public void BackupUsb(string physicalDrive, string outputPath, IJobContext? job)
    {
        var ctx = job.OrNull();
        using var input = new FileStream(physicalDrive, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A length is passed only when the device stream can seek; otherwise the copy runs with no
        // known total.
        StreamCopy.CopyToFile(input, outputPath, input.CanSeek ? input.Length : null, ctx, "Reading USB");
    }

    public void InstallWindowsToUsb(string isoOrWim, string driveLetter, IJobContext? job)
    {
        var ctx = job.OrNull();
        EnsureRemovable(driveLetter);
        var target = driveLetter.TrimEnd('\\') + "\\";
        string wim = isoOrWim;
        string? temp = null;
        try
        {
            // For an ISO, install.wim is preferred over install.esd and copied to a uniquely named
            // temp file that keeps the image's extension; any other input goes to DISM as is.
            if (Path.GetExtension(isoOrWim).Equals(".iso", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Report(5, JobMessages.ExtractWim);
                using var iso = Formats.Iso.IsoImageSession.Open(isoOrWim);
                var install = iso.Find("/sources/install.wim") ?? iso.Find("/sources/install.esd") ?? throw new ImageFormatException("The ISO does not contain sources\\install.wim or install.esd.");
                temp = Path.Combine(Path.GetTempPath(), "rendazo-" + Guid.NewGuid().ToString("n") + Path.GetExtension(install.Name));
                using var stream = install.OpenRead();
                StreamCopy.CopyToFile(stream, temp, install.Size, ctx, "Extracting Windows image");
                wim = temp;
            }
            ctx.Report(30, JobMessages.FormatNtfs);
            // The volume is quick-formatted to NTFS before the image is applied, which erases it.
            FormatVolume(driveLetter, "NTFS", "WINDOWS");
            ctx.Report(40, JobMessages.ApplyDism);
            // Applies image index 1 onto the drive root; a nonzero DISM exit throws and skips the
            // boot step.
            ProcessRunner.Run("dism.exe", "/Apply-Image", "/ImageFile:" + wim, "/Index:1", "/ApplyDir:" + target);
            ctx.Report(80, JobMessages.WritingBoot);
            var bcdboot = Path.Combine(target, "Windows", "System32", "bcdboot.exe");
            // bcdboot is taken from the just-applied image and writes BIOS and UEFI boot files
            // ("/f ALL") to the same drive; if that image has no bcdboot, the step is skipped
            // silently.
            if (File.Exists(bcdboot)) ProcessRunner.Run(bcdboot, Path.Combine(target, "Windows"), "/s", driveLetter.TrimEnd('\\'), "/f", "ALL");
            ctx.Report(100, JobMessages.WindowsInstalled);
        }
        finally
        {
            // The extracted temp image is deleted even when extraction, formatting or DISM fails
            // or is cancelled; a failed delete is ignored.
            if (temp is not null) try { File.Delete(temp); } catch { }
        }
    }

    public static void FormatVolume(string driveLetter, string fileSystem, string label)
    {
        // Rejects non-removable volumes, the volume holding the system directory, and any file
        // system other than FAT32, NTFS or exFAT before running format.com.
        EnsureRemovable(driveLetter);
        var letter = driveLetter.TrimEnd('\\');
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        if (string.Equals(letter, systemDrive, StringComparison.OrdinalIgnoreCase)) throw new ImageFormatException("Refusing to format the Windows system drive.");
        if (!fileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && !fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase) && !fileSystem.Equals("exFAT", StringComparison.OrdinalIgnoreCase))
            throw new ImageFormatException($"Unsupported file system '{fileSystem}'.");
        // Keeps letters and digits only, at most 11 characters; for example "RENDAZO-1"
        // becomes "RENDAZO1".
        var safeLabel = new string([.. label.Where(char.IsLetterOrDigit).Take(11)]);
        // A label with no letters or digits falls back to "DISK".
        if (string.IsNullOrEmpty(safeLabel)) safeLabel = "DISK";
        // /Q quick-formats and /Y suppresses the confirmation prompt.
        ProcessRunner.Run("format.com", letter, "/FS:" + fileSystem, "/Q", "/V:" + safeLabel, "/Y");
    }

    public static void EnsureRemovable(string driveLetter)
    {
        var letter = driveLetter.TrimEnd('\\');
        // Requires the form "X:" at the start, so a bare "E" is rejected before any drives are
        // looked up.
        if (letter.Length < 2 || letter[1] != ':') throw new ImageFormatException($"'{driveLetter}' is not a drive letter.");
        var drive = DriveInfo.GetDrives().FirstOrDefault(drive => string.Equals(drive.Name.TrimEnd('\\'), letter, StringComparison.OrdinalIgnoreCase));
        // The match is on the drive root without its backslash, case-insensitive, and the drive
        // must report DriveType.Removable.
        if (drive is null || drive.DriveType != DriveType.Removable) throw new ImageFormatException($"'{letter}' is not a removable USB volume.");
    }

    private static void TryMakeBootable(string root, IJobContext ctx)
    {
        try
        {
            // A root that already has bootmgr or an efi folder is left as copied.
            if (File.Exists(Path.Combine(root, "bootmgr")) || Directory.Exists(Path.Combine(root, "efi")))
            {
                ctx.Report(95, JobMessages.BootFilesPresent);
                return;
            }
            var bootsect = Path.Combine(Environment.SystemDirectory, "bootsect.exe");
            // Otherwise, if bootsect.exe exists in the system directory, it writes an NT 6.x boot
            // sector to the volume and updates the MBR.
            if (File.Exists(bootsect)) ProcessRunner.Run(bootsect, "/nt60", root.TrimEnd('\\'), "/force", "/mbr");
        }
        catch (Exception ex)
        {
            // Any failure here is reported at 95% with its message and does not fail the write.
            ctx.Report(95, JobMessages.BootUpdateSkipped(ex.Message));
        }
    }
}
