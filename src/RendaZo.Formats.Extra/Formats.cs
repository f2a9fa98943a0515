/*
 * Opens physical drives, virtual disk files and WIM/ESD archives for reading only, and CanCreate
 * is false with Create throwing in all three formats. Physical drives and virtual disk files both
 * go through VirtualDiskFormat.OpenDisk, which finds the logical volumes and returns a
 * DiscFileSystemSession over the first file system it can open. WIM and ESD files open their first
 * image directly. Each Open calls DiscUtilsBootstrap.Ensure before using DiscUtils types. The disk
 * or stream is handed to the session, and Open disposes it on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RendaZo.Core;

namespace RendaZo.Formats.Extra;

public sealed class PhysicalDiskFormat : IImageFormat
{
    public string Name => "Physical disk";
    public bool CanCreate => false;

    public IReadOnlyList<string> Extensions { get; } = [".physical"];

    /// <summary>
    /// Matching is by device-path prefix only, with no existence check, so both \\.\PhysicalDrive0
    /// and \\.\physicaldrive1 are accepted.
    /// </summary>
    public bool CanOpen(string path) => path.StartsWith(@"\\.\PhysicalDrive", StringComparison.OrdinalIgnoreCase);

    public IImageSession Open(string path)
    {
        DiscUtilsBootstrap.Ensure();
        // The stream is opened with read access only, and FileShare.ReadWrite lets it open while
        // other handles still hold the device for writing.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        RawDeviceDisk disk = null!;
        try
        {
            // If QueryLength returns 0, the RawDeviceDisk constructor tries stream.Length next and
            // throws if no positive capacity comes out of either.
            disk = new RawDeviceDisk(stream, RawDeviceDisk.QueryLength(stream));
            return VirtualDiskFormat.OpenDisk(path, disk);
        }
        catch
        {
            // Close the stream itself only if the disk was never built. A built disk has already
            // wrapped the stream in its content stream with Ownership.Dispose, so disposing the
            // disk closes it.
            if (disk is null) stream.Dispose();
            else disk.Dispose();
            throw;
        }
    }

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null) =>
        throw new ImageFormatException("Physical disks are read-only in RendaZo.");
}

/// <summary>
/// Presents a raw device stream as a hard disk with no container format: the content is the device
/// stream cut to the capacity, geometry comes from that capacity, and there are no layers.
/// </summary>
internal sealed class RawDeviceDisk : DiscUtils.VirtualDisk
{
    private readonly DiscUtils.Streams.SparseStream _content;
    private readonly long _capacity;

    public RawDeviceDisk(Stream stream, long capacity)
    {
        // A positive capacity argument wins; otherwise a seekable stream's length is used. For
        // example, capacity 0 on a seekable 1,000,000-byte stream gives 1,000,000, while a
        // non-seekable stream gives 0 and the next line throws.
        _capacity = capacity > 0 ? capacity : stream.CanSeek ? stream.Length : 0;
        if (_capacity <= 0)
            throw new InvalidOperationException("Could not determine the device capacity.");
        _content = DiscUtils.Streams.SparseStream.FromStream(new FixedLengthStream(stream, _capacity), DiscUtils.Streams.Ownership.Dispose);
    }

    public override DiscUtils.VirtualDiskTypeInfo DiskTypeInfo { get; } = new()
    {
        Name = "RAW", Variant = "device", CanBeHardDisk = true, DeterministicGeometry = false,
        PreservesBiosGeometry = false, CalcGeometry = DiscUtils.Geometry.FromCapacity,
    };

    /// <summary>
    /// Geometry is computed from the capacity on every read, the same function DiskTypeInfo exposes
    /// as CalcGeometry.
    /// </summary>
    public override DiscUtils.Geometry Geometry => DiscUtils.Geometry.FromCapacity(_capacity);
    public override DiscUtils.VirtualDiskClass DiskClass => DiscUtils.VirtualDiskClass.HardDisk;
    public override long Capacity => _capacity;
    public override DiscUtils.Streams.SparseStream Content => _content;
    public override IEnumerable<DiscUtils.VirtualDiskLayer> Layers => [];

    public override DiscUtils.VirtualDisk CreateDifferencingDisk(DiscUtils.DiscFileSystem fileSystem, string path) =>
        throw new NotSupportedException("Physical disks cannot create differencing disks.");

    public override DiscUtils.VirtualDisk CreateDifferencingDisk(string path) =>
        throw new NotSupportedException("Physical disks cannot create differencing disks.");

    protected override void Dispose(bool disposing)
    {
        // Only the disposing path touches _content, so finalization does not reach into another
        // managed object.
        if (disposing) _content.Dispose();
        base.Dispose(disposing);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool DeviceIoControl(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle, int ioControlCode,
        nint inBuffer, int inBufferSize, byte[] outBuffer, int outBufferSize,
        out int bytesReturned, nint overlapped);

    /// <summary>
    /// The result is either a positive length or 0, meaning unknown. Errors from Length are
    /// swallowed so that a device stream reporting 0 or throwing falls through to the Windows
    /// query.
    /// </summary>
    public static long QueryLength(Stream stream)
    {
        try { if (stream.CanSeek && stream.Length > 0) return stream.Length; } catch { }
        // IOCTL_DISK_GET_LENGTH_INFO (0x0007405C) returns GET_LENGTH_INFORMATION
        // (a single LARGE_INTEGER); a size query fails for \\.\PhysicalDriveN.
        if (OperatingSystem.IsWindows() && stream is FileStream file)
            return QueryLengthWindows(file);
        return 0;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static long QueryLengthWindows(FileStream file)
    {
        const int IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
        var buffer = new byte[8];
        // The 8-byte buffer receives the LARGE_INTEGER. If DeviceIoControl fails, the result is 0,
        // which the RawDeviceDisk constructor then rejects.
        return DeviceIoControl(file.SafeFileHandle, IOCTL_DISK_GET_LENGTH_INFO, nint.Zero, 0,
                   buffer, buffer.Length, out _, nint.Zero)
            ? BitConverter.ToInt64(buffer, 0) : 0;
    }
}

public sealed class VirtualDiskFormat : IImageFormat
{
    public string Name => "Virtual disk";
    public bool CanCreate => false;

    public IReadOnlyList<string> Extensions { get; } = [".vhd", ".vhdx", ".vmdk", ".vdi"];

    /// <summary>
    /// A path needs both an existing file and a listed extension, compared case-insensitively, so
    /// "disk.VHDX" is accepted.
    /// </summary>
    public bool CanOpen(string path) => File.Exists(path) &&
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public IImageSession Open(string path)
    {
        DiscUtilsBootstrap.Ensure();
        // A null result from DiscUtils means the file was not recognised, and it becomes an
        // ImageFormatException here.
        var disk = DiscUtils.VirtualDisk.OpenDisk(path, FileAccess.Read)
                   ?? throw new ImageFormatException($"Could not open virtual disk '{path}'.");
        try
        {
            return OpenDisk(path, disk);
        }
        catch
        {
            disk.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shared by both disk formats. Volumes are tried in order, and the first detected file system
    /// that opens ends the search, with the disk passed to the session as a disposable. If anything
    /// in a volume throws, the error is kept and the next volume is tried. When no volume yields a
    /// file system, the disk is disposed here and the last error becomes the inner exception.
    /// </summary>
    internal static IImageSession OpenDisk(string path, DiscUtils.VirtualDisk disk)
    {
        var manager = new DiscUtils.VolumeManager();
        manager.AddDisk(disk);
        var volumes = manager.GetLogicalVolumes();
        if (volumes.Length == 0)
            throw new ImageFormatException($"No partitions were found in '{path}'.");

        Exception? lastError = null;
        foreach (var volume in volumes)
        {
            try
            {
                var detected = DiscUtils.FileSystemManager.DetectFileSystems(volume);
                // The loop returns on its first candidate. If that Open throws, control leaves for
                // the volume's catch, so later candidates on the same volume are not tried.
                foreach (var fs in detected)
                {
                    var diskFs = fs.Open(volume);
                    var info = new ImageInfo
                    {
                        VolumeLabel = FirstNonEmpty(diskFs.VolumeLabel, Path.GetFileNameWithoutExtension(path)),
                        ImageSize = ImageLength(path, disk), FileSystem = fs.Name,
                        Notes = $"{volumes.Length} volume(s); opened {fs.Name}.",
                    };
                    return new DiscFileSystemSession(path, "Virtual disk", diskFs, info, new[] { disk });
                }
            }
            catch (Exception ex) { lastError = ex; }
        }
        disk.Dispose();
        // lastError is null when no volume threw but none had a detected file system. A bare
        // InvalidOperationException then stands in as the inner exception.
        throw new ImageFormatException($"No supported file system was found in '{path}'.", lastError ?? new InvalidOperationException());
    }

    /// <summary>
    /// For image files this reports the file's size on disk, which for dynamic formats can be
    /// smaller than the capacity. Device paths, or a failed file check, fall back to disk.Capacity.
    /// </summary>
    private static long ImageLength(string path, DiscUtils.VirtualDisk disk)
    {
        try
        {
            if (!path.StartsWith("\\\\.\\", StringComparison.Ordinal) && File.Exists(path))
                return new FileInfo(path).Length;
        }
        catch { }
        return disk.Capacity;
    }

    /// <summary>
    /// Returns the first value that is not blank, or "" when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null) =>
        throw new ImageFormatException("Virtual disk authoring is not supported; browse and extract only.");
}

public sealed class WimImageFormat : IImageFormat
{
    public string Name => "WIM";
    public bool CanCreate => false;

    public IReadOnlyList<string> Extensions { get; } = [".wim", ".esd"];

    public bool CanOpen(string path)
    {
        if (!File.Exists(path)) return false;
        var extension = Path.GetExtension(path);
        return Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    public IImageSession Open(string path)
    {
        DiscUtilsBootstrap.Ensure();
        var stream = File.OpenRead(path);
        try
        {
            var wim = new DiscUtils.Wim.WimFile(stream);
            // An archive with no images is rejected before GetImage is called.
            if (wim.ImageCount < 1)
                throw new ImageFormatException($"'{path}' contains no WIM images.");
            // GetImage takes a zero-based index, so image 0 is the one the Notes report as index
            // 1.
            var fs = wim.GetImage(0);
            var info = new ImageInfo
            {
                VolumeLabel = FirstNonEmpty(fs.VolumeLabel, Path.GetFileNameWithoutExtension(path)),
                ImageSize = stream.Length, FileSystem = "WIM",
                Notes = $"{wim.ImageCount} image(s); opened index 1.",
            };
            // The session receives the file stream as its disposable, so it stays open for as long
            // as the image is browsed.
            return new DiscFileSystemSession(path, "WIM", fs, info, new IDisposable[] { stream });
        }
        catch (ImageFormatException) { stream.Dispose(); throw; }
        catch (Exception ex) { stream.Dispose(); throw new ImageFormatException($"Failed to open WIM/ESD '{path}'. ESD may require DISM.", ex); }
    }

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null) =>
        throw new ImageFormatException("WIM authoring is handled by the DISM tool window.");
}
