using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace RendaZo.Formats.Extra;

/// <summary>Recognises the drive forms a user or the drive picker gives for an optical drive.</summary>
public static class OpticalDevicePath
{
    /// <summary>
    /// Accepts only bare drive forms ("E:", "E:\", "\\.\E:"); any path naming a file or folder on a
    /// drive ("C:\x.iso", "/tmp/x.iso") is not a device and gives false.
    /// </summary>
    /// <param name="devicePath">The Win32 device path, e.g. <c>\\.\E:</c>.</param>
    /// <param name="letter">The drive, e.g. <c>E:</c>.</param>
    public static bool TryNormalize(string path, out string devicePath, out string letter)
    {
        devicePath = "";
        letter = "";
        var rest = path.Trim();
        if (rest.StartsWith(@"\\.\", StringComparison.Ordinal)) rest = rest[4..];
        // One trailing separator is allowed, so "E:\" and "E:/" name the drive root.
        if (rest.Length == 3 && rest[2] is '\\' or '/') rest = rest[..2];
        if (rest.Length != 2 || rest[1] != ':' || !char.IsAsciiLetter(rest[0])) return false;
        letter = char.ToUpperInvariant(rest[0]) + ":";
        devicePath = @"\\.\" + letter;
        return true;
    }

    /// <summary>True when Windows reports the drive as a CD/DVD/BD drive; false elsewhere.</summary>
    public static bool IsCdRomLetter(string letter) =>
        OperatingSystem.IsWindows() && new DriveInfo(letter).DriveType == DriveType.CDRom;
}

/// <summary>One track of a disc's table of contents.</summary>
internal sealed record CdromTrackInfo(int Number, bool IsAudio, long StartLba, long SectorCount);

/// <summary>Reads a disc's table of contents through IOCTL_CDROM_READ_TOC.</summary>
internal static class CdromToc
{
    private const int IOCTL_CDROM_READ_TOC = 0x00024000;
    // CDROM_TOC: 2-byte length, first and last track, then 100 TRACK_DATA entries of 8 bytes.
    private const int TocSize = 4 + 100 * 8;

    /// <summary>
    /// The tracks in order, each running up to the next track or the lead-out. An empty list when
    /// the drive has no readable disc or this is not Windows, so callers fall back to their own
    /// "nothing readable" answer.
    /// </summary>
    public static IReadOnlyList<CdromTrackInfo> Read(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return [];
        var toc = new byte[TocSize];
        if (!CdromNative.DeviceIoControl(handle, IOCTL_CDROM_READ_TOC, null, 0, toc, toc.Length, out _, nint.Zero))
            return [];

        int first = toc[2], last = toc[3];
        var tracks = new List<CdromTrackInfo>();
        // Entry (last - first + 1) is the lead-out (track 0xAA), which ends the final track.
        for (var i = 0; i <= last - first && i + 1 < 100; i++)
        {
            var entry = 4 + i * 8;
            var start = Lba(toc, entry);
            var next = Lba(toc, entry + 8);
            // Control is the low nibble of byte 1; its bit 2 marks a data track.
            var isAudio = (toc[entry + 1] & 0x04) == 0;
            tracks.Add(new CdromTrackInfo(toc[entry + 2], isAudio, start, Math.Max(0, next - start)));
        }
        return tracks;
    }

    /// <summary>
    /// The default READ_TOC format gives MSF addresses (bytes 5..7 of the entry); LBA 0 is MSF
    /// 00:02:00, after the 150-sector lead-in gap.
    /// </summary>
    private static long Lba(byte[] toc, int entry) =>
        (toc[entry + 5] * 60L + toc[entry + 6]) * 75 + toc[entry + 7] - 150;
}

/// <summary>
/// A track's 2352-byte raw sectors read through IOCTL_CDROM_RAW_READ, as a seekable read-only
/// stream. Every device call holds the shared gate, so reads of other tracks on the same handle
/// never interleave.
/// </summary>
internal sealed class CdromRawStream : ReadOnlyViewStream
{
    private const int IOCTL_CDROM_RAW_READ = 0x0002403E;
    private const int RawSectorSize = 2352;
    // 27 raw sectors keep one transfer under the usual 64 KB limit of a drive.
    private const int SectorsPerRead = 27;

    private readonly SafeFileHandle _handle;
    private readonly object _gate;
    private readonly long _startLba;
    private readonly long _sectorCount;
    private readonly int _trackMode;
    private readonly byte[] _chunk = new byte[SectorsPerRead * RawSectorSize];

    /// <param name="trackMode">RAW_READ_INFO.TrackMode: 0 YellowMode2 (data), 2 CDDA (audio).</param>
    public CdromRawStream(SafeFileHandle handle, object gate, long startLba, long sectorCount, int trackMode)
    {
        _handle = handle;
        _gate = gate;
        _startLba = startLba;
        _sectorCount = sectorCount;
        _trackMode = trackMode;
    }

    public override long Length => _sectorCount * RawSectorSize;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (Position >= Length || count <= 0) return 0;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Raw CD reads need Windows.");
        var sector = Position / RawSectorSize;
        var within = (int)(Position % RawSectorSize);
        var sectors = (int)Math.Min(SectorsPerRead, _sectorCount - sector);
        ReadSectors(_startLba + sector, sectors);
        var copy = (int)Math.Min(count, sectors * RawSectorSize - within);
        Array.Copy(_chunk, within, buffer, offset, copy);
        Position += copy;
        return copy;
    }

    [SupportedOSPlatform("windows")]
    private void ReadSectors(long lba, int sectors)
    {
        // RAW_READ_INFO: LARGE_INTEGER DiskOffset (in 2048-byte units, as the driver expects),
        // ULONG SectorCount, TRACK_MODE_TYPE TrackMode.
        var info = new byte[16];
        BitConverter.TryWriteBytes(info.AsSpan(0, 8), lba * 2048);
        BitConverter.TryWriteBytes(info.AsSpan(8, 4), sectors);
        BitConverter.TryWriteBytes(info.AsSpan(12, 4), _trackMode);
        lock (_gate)
        {
            if (!CdromNative.DeviceIoControl(_handle, IOCTL_CDROM_RAW_READ, info, info.Length,
                    _chunk, sectors * RawSectorSize, out var returned, nint.Zero))
                throw new IOException($"Raw read of sector {lba} failed (error {Marshal.GetLastPInvokeError()}).");
            if (returned < sectors * RawSectorSize)
                throw new IOException($"Raw read of sector {lba} returned {returned} bytes.");
        }
    }
}

internal static class CdromNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    public static extern bool DeviceIoControl(SafeFileHandle handle, int ioControlCode,
        byte[]? inBuffer, int inBufferSize, byte[] outBuffer, int outBufferSize,
        out int bytesReturned, nint overlapped);
}
