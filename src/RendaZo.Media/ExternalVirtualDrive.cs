using System.ComponentModel;
using RendaZo.Core;

namespace RendaZo.Media;

/// <summary>
/// Mounting through an installed virtual drive program: WinCDEmu first, then ImDisk (Windows
/// only). Each is handed only the image types it reads. When neither is installed, the image type
/// suits neither, or the program fails, TryMount returns false so the caller falls back to the
/// built-in Windows mount.
/// </summary>
public static class ExternalVirtualDrive
{
    // WinCDEmu reads cue sheets and the common dump formats as well as plain ISO.
    private static readonly string[] WinCdEmuTypes = [".iso", ".cue", ".nrg", ".mds", ".mdf", ".ccd", ".img"];

    // ImDisk's CD-ROM mode serves a plain image of 2048-byte sectors, which only an ISO is.
    private static readonly string[] ImDiskTypes = [".iso"];

    /// <summary>Mounts <paramref name="path"/> on <paramref name="letter"/> with the first installed program that takes its type.</summary>
    public static bool TryMount(string path, string? letter, out MountResult result)
    {
        result = new MountResult();
        // Both programs are given the allocated letter; with none free the built-in mount
        // chooses one instead.
        var drive = DriveLetterAllocator.Normalize(letter);
        if (!OperatingSystem.IsWindows() || drive is null) return false;
        var full = Path.GetFullPath(path);
        var extension = Path.GetExtension(full);

        if (FindWinCdEmu() is { } batchmnt && WinCdEmuTypes.Contains(extension, StringComparer.OrdinalIgnoreCase) &&
            TryRun(batchmnt, full, drive.TrimEnd(':'), "/wait"))
        {
            result = new MountResult { ImagePath = full, DriveLetter = drive, SourcePath = full, Backend = "wincdemu" };
            return true;
        }
        if (FindImDisk() is { } imdisk && ImDiskTypes.Contains(extension, StringComparer.OrdinalIgnoreCase) &&
            TryRun(imdisk, "-a", "-f", full, "-m", drive, "-o", "ro,cd"))
        {
            result = new MountResult { ImagePath = full, DriveLetter = drive, SourcePath = full, Backend = "imdisk" };
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unmounts a record made by <see cref="TryMount"/>. False when its program is no longer
    /// installed or the record is not an external one; a failure of the program itself throws, so
    /// the caller keeps the record.
    /// </summary>
    public static bool TryUnmount(MountRecord record)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (record.Backend == "wincdemu" && FindWinCdEmu() is { } batchmnt)
        {
            ProcessRunner.Run(batchmnt, "/unmount", record.MountedPath);
            return true;
        }
        if (record.Backend == "imdisk" && FindImDisk() is { } imdisk && DriveLetterAllocator.Normalize(record.DriveLetter) is { } drive)
        {
            ProcessRunner.Run(imdisk, "-d", "-m", drive);
            return true;
        }
        return false;
    }

    private static bool TryRun(string fileName, params string[] arguments)
    {
        try
        {
            ProcessRunner.Run(fileName, arguments);
            return true;
        }
        catch (Exception ex) when (ex is ImageFormatException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>WinCDEmu's command-line mounter, from its install folder under either Program Files.</summary>
    private static string? FindWinCdEmu()
    {
        string[] names = Environment.Is64BitOperatingSystem ? ["batchmnt64.exe", "batchmnt.exe"] : ["batchmnt.exe"];
        return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(folder => Environment.GetFolderPath(folder))
            .Where(folder => folder.Length > 0)
            .SelectMany(folder => names.Select(name => Path.Combine(folder, "WinCDEmu", name)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>ImDisk installs its control program into the system folder.</summary>
    private static string? FindImDisk()
    {
        var path = Path.Combine(Environment.SystemDirectory, "imdisk.exe");
        return File.Exists(path) ? path : null;
    }
}
