/*
 * Mounts, dismounts and lists ISO images through the Windows Storage management classes
 * (MSFT_DiskImage over CIM). When a CIM call throws, it falls back to PowerShell's DiskImage
 * cmdlets. Mount records the CD-ROM drive letters before mounting, so it can still find the new
 * letter when the listing does not match the image path. It can then move the volume to a
 * preferred letter. Listing maps each attached image's device path to a letter by asking the
 * kernel which device each CD-ROM letter points to. All PowerShell work goes through one helper,
 * which raises ImageFormatException on a nonzero exit code.
 */
using System;
using RendaZo.Core;
using Microsoft.Management.Infrastructure;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace RendaZo.Mount.Windows;

public sealed class WindowsIsoMounter : IIsoMounter
{
    private const string StorageNamespace = @"root/Microsoft/Windows/Storage";

    /// <summary>
    /// QueryDosDevice writes the device a name such as "E:" maps to, for example "\Device\CdRom0",
    /// and returns 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

    public MountResult Mount(string isoPath, string? preferredLetter = null)
    {
        EnsureWindows();
        var fullPath = Path.GetFullPath(isoPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("ISO file not found.", fullPath);
        }
        if (!string.Equals(Path.GetExtension(fullPath), ".iso", StringComparison.OrdinalIgnoreCase))
        {
            throw new ImageFormatException("Windows DiskImage only mounts .iso files. RendaZo will convert other formats first.");
        }

        // ToList forces the snapshot now. CurrentCdLetters is lazy, so without it the Except below
        // would read the letters after the mount and find nothing new.
        var before = CurrentCdLetters().ToList();
        // Only these three exception types fall back to PowerShell. Any other exception from the
        // CIM call propagates to the caller.
        try
        {
            MountWithCim(fullPath);
        }
        catch (Exception ex) when (
            ex is CimException
            || ex is InvalidOperationException
            || ex is PlatformNotSupportedException)
        {
            MountWithPowerShell(fullPath);
        }

        // A listing entry whose path matches wins. Otherwise the first CD-ROM letter that did not
        // exist before the mount is used, and the letter stays null if neither yields one.
        var letter = List().FirstOrDefault(item => PathsEqual(item.ImagePath, fullPath))?.DriveLetter
                     ?? CurrentCdLetters().Except(before).FirstOrDefault();
        // TryAssignLetter returns the desired letter when the PowerShell call succeeds, and
        // otherwise returns the current letter.
        letter = TryAssignLetter(letter, preferredLetter) ?? letter;
        return new MountResult { ImagePath = fullPath, DriveLetter = NormalizeLetter(letter) };
    }

    public void Dismount(string isoPathOrLetter)
    {
        EnsureWindows();
        if (isoPathOrLetter.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            DismountAll();
            return;
        }

        // The argument can be an image path or a drive letter, so "E", "E:" and "E:\" all match a
        // drive mounted at E:.
        var item = List().FirstOrDefault(item => PathsEqual(item.ImagePath, isoPathOrLetter) || LettersEqual(item.DriveLetter, isoPathOrLetter));
        // A file that exists but is not in the listing is still dismounted by its full path, so
        // the Storage API decides whether it is attached.
        if (item is null && File.Exists(isoPathOrLetter))
        {
            item = new MountedImage { ImagePath = Path.GetFullPath(isoPathOrLetter) };
        }
        if (item is null)
        {
            throw new ImageFormatException($"Nothing is mounted for '{isoPathOrLetter}'.");
        }

        try
        {
            DismountWithCim(item.ImagePath);
        }
        catch (Exception ex) when (
            ex is CimException
            || ex is InvalidOperationException
            || ex is PlatformNotSupportedException)
        {
            DismountWithPowerShell(item.ImagePath);
        }
    }

    public void DismountAll()
    {
        // The loop enumerates one listing, and each Dismount call queries the listing again to
        // locate its item.
        foreach (var item in List())
        {
            Dismount(item.ImagePath);
        }
    }

    public IReadOnlyList<MountedImage> List()
    {
        EnsureWindows();
        // Unlike Mount and Dismount, any exception here switches to PowerShell.
        try
        {
            return ListWithCim();
        }
        catch (Exception)
        {
            return ListWithPowerShell();
        }
    }

    private static void MountWithCim(string fullPath)
    {
        // Passing null as the computer name opens a session on the local machine.
        using var session = CimSession.Create(null);
        var image = CreateDiskImage(fullPath);
        session.InvokeMethod(image, "Mount", null);
    }

    private static void DismountWithCim(string fullPath)
    {
        using var session = CimSession.Create(null);
        var image = CreateDiskImage(fullPath);
        session.InvokeMethod(image, "Dismount", null);
    }

    private static IReadOnlyList<MountedImage> ListWithCim()
    {
        using var session = CimSession.Create(null);
        var images = new List<MountedImage>();
        foreach (var instance in session.QueryInstances(StorageNamespace, "WQL", "SELECT * FROM MSFT_DiskImage"))
        {
            // The Attached value is accepted as a bool or as a number, where 1 counts as attached.
            // Any other shape counts as detached and the image is skipped.
            var attached = instance.CimInstanceProperties["Attached"]?.Value switch
            {
                bool flag => flag,
                ushort number => number == 1,
                int number => number == 1,
                _ => false
            };
            if (!attached)
            {
                continue;
            }
            var imagePath = instance.CimInstanceProperties["ImagePath"]?.Value as string;
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                continue;
            }
            var devicePath = instance.CimInstanceProperties["DevicePath"]?.Value as string;
            images.Add(new MountedImage
            {
                ImagePath = imagePath,
                DevicePath = devicePath,
                DriveLetter = FindLetter(devicePath)
            });
        }
        return images;
    }

    private static CimInstance CreateDiskImage(string fullPath)
    {
        // This instance carries only its key properties and is never queried, so InvokeMethod can
        // address the image directly by those keys.
        var image = new CimInstance("MSFT_DiskImage", StorageNamespace);
        image.CimInstanceProperties.Add(CimProperty.Create("ImagePath", fullPath, CimType.String, CimFlags.Key));
        image.CimInstanceProperties.Add(CimProperty.Create("StorageType", (ushort)1, CimType.UInt16, CimFlags.Key));
        return image;
    }

    private static void MountWithPowerShell(string fullPath)
    {
        // Escape doubles single quotes, which keeps the path intact inside the single-quoted
        // PowerShell string.
        RunPowerShell($"Mount-DiskImage -ImagePath '{Escape(fullPath)}' | Out-Null");
    }

    private static void DismountWithPowerShell(string fullPath)
    {
        RunPowerShell($"Dismount-DiskImage -ImagePath '{Escape(fullPath)}' | Out-Null");
    }

    private static IReadOnlyList<MountedImage> ListWithPowerShell()
    {
        // With nothing attached the script prints nothing, and the code returns an empty list.
        // With exactly one image, ConvertTo-Json emits a bare object instead of an array, so
        // NormalizeJsonArray wraps it in brackets before parsing.
        var json = RunPowerShell("""
            Get-DiskImage | Where-Object { $_.Attached } | ForEach-Object {
                $volume = $_ | Get-Volume
                [pscustomobject]@{
                    ImagePath = $_.ImagePath
                    DevicePath = $_.DevicePath
                    DriveLetter = $volume.DriveLetter
                }
            } | ConvertTo-Json -Compress
        """);
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        using var document = JsonDocument.Parse(NormalizeJsonArray(json));
        var images = new List<MountedImage>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            images.Add(new MountedImage
            {
                ImagePath = element.GetProperty("ImagePath").GetString() ?? "",
                DevicePath = element.TryGetProperty("DevicePath", out var device) ? device.GetString() : null,
                DriveLetter = FormatLetter(element.TryGetProperty("DriveLetter", out var letter) ? letter.ToString() : null)
            });
        }
        return images;
    }

    private static string? FindLetter(string? devicePath)
    {
        if (string.IsNullOrWhiteSpace(devicePath))
        {
            return null;
        }
        // The image's device, such as "\\.\CDROM1", is the one a letter maps to ("\Device\CdRom1").
        var device = "\\" + devicePath.TrimEnd('\\').Split('\\')[^1];
        var candidates = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.CDRom);
        foreach (var drive in candidates)
        {
            // A drive that throws IOException while being checked is skipped, and the search moves
            // on to the next CD-ROM drive.
            try
            {
                var target = new StringBuilder(260);
                if (drive.IsReady
                    && QueryDosDevice(drive.Name.TrimEnd('\\'), target, target.Capacity) != 0
                    && target.ToString().EndsWith(device, StringComparison.OrdinalIgnoreCase))
                {
                    return NormalizeLetter(drive.Name);
                }
            }
            catch (IOException)
            {
            }
        }
        return null;
    }

    private static string? TryAssignLetter(string? current, string? preferred)
    {
        // The preferred value is normalized first, so "e" becomes "E:". The length check then
        // rejects multi-letter input such as "EF", which normalizes to "EF:".
        var desired = NormalizeLetter(preferred);
        if (desired is null || LettersEqual(current, desired))
        {
            return current;
        }
        if (desired.Length != 2 || !char.IsAsciiLetter(desired[0]))
        {
            return current;
        }
        try
        {
            // Both letters are passed without the colon. In the interpolated string, the doubled
            // braces produce literal PowerShell braces.
            RunPowerShell($"$vol = Get-Volume -DriveLetter '{Escape((current ?? "").TrimEnd(':'))}'; if ($vol) {{ $vol | Get-Partition | Set-Partition -NewDriveLetter '{desired.TrimEnd(':')}' }}");
            return desired;
        }
        catch (Exception)
        {
            return current;
        }
    }

    private static string RunPowerShell(string command)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {EncodeCommand(command)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start PowerShell.");
        // Both streams are read to their end before the wait, so all output has been collected
        // once the exit code is checked.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            // The error text is preferred as the exception message, and standard output is used
            // only when the error text is blank.
            throw new ImageFormatException(string.IsNullOrWhiteSpace(error) ? output : error);
        }
        return output.Trim();
    }

    private static string EncodeCommand(string command)
        => Convert.ToBase64String(Encoding.Unicode.GetBytes(command));

    private static string Escape(string path)
        => path.Replace("'", "''");

    private static string NormalizeJsonArray(string json)
        => json.StartsWith('[') ? json : $"[{json}]";

    private static IEnumerable<string> CurrentCdLetters()
        => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.CDRom)
            .Select(d => NormalizeLetter(d.Name))
            .Where(letter => letter is not null)!;

    private static string? NormalizeLetter(string? value)
    {
        // The literal text "null" counts as missing, matching how an absent JSON value can arrive
        // as text.
        if (string.IsNullOrWhiteSpace(value) || value == "null")
        {
            return null;
        }
        // Trailing backslashes and colons are removed and the rest is upper-cased, so "e:\"
        // becomes "E:".
        var letter = value.Trim().TrimEnd('\\', ':');
        if (letter.Length == 0)
        {
            return null;
        }
        return letter.ToUpperInvariant() + ":";
    }

    private static string? FormatLetter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "null")
        {
            return null;
        }
        // A single character gets a colon appended, and any longer value goes through
        // NormalizeLetter.
        return value.Length == 1 ? value.ToUpperInvariant() + ":" : NormalizeLetter(value);
    }

    /// <summary>
    /// Both paths must be non-blank. Relative paths resolve against the current directory, and the
    /// comparison ignores case.
    /// </summary>
    private static bool PathsEqual(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
           && !string.IsNullOrWhiteSpace(right)
           && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both sides are normalized first, so "e", "E:" and "e:\" are equal. A null or blank side is
    /// never equal to anything.
    /// </summary>
    private static bool LettersEqual(string? left, string? right)
        => NormalizeLetter(left) is { } l
           && NormalizeLetter(right) is { } r
           && l == r;

    /// <summary>
    /// The attribute informs the platform compatibility analyzer, while the runtime check below
    /// throws on any other OS.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("ISO mount uses the Windows Storage API.");
        }
    }
}
