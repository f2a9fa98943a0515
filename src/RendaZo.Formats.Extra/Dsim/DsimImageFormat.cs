// DSIM, RendaZo's own image container. All numbers are little-endian.
//
//   Header (48 bytes, at the start of the first file):
//     0  "DSIM"          4  version (1)     5  flags (1 = zstd, 2 = AES-256-GCM)      6  reserved (2)
//     8  volume count    12 PBKDF2 rounds   16 volume size (0 = one file)
//     24 index offset (0 while unfinished)  32 salt (16 bytes, zero without a password)
//   Records, one after another: [int32 length][stored bytes]. Each file is cut into 64 KiB
//     chunks, one record each; an empty file has none. Stored bytes are the chunk zstd-compressed (flag 1)
//     and then sealed with AES-GCM as nonce (12) | tag (16) | ciphertext (flag 2), the record's
//     offset being the associated data, so a record moved elsewhere fails to open.
//   Index: the last record, made the same way from the label, the entry count and per entry its
//     path, folder flag, size, last write time (ticks, 0 = none) and first record's offset.
//
// Offsets count through the whole image as one byte stream. A split image continues that stream
// in "name.d01", "name.d02" … of exactly the volume size each, the last one shorter; the header
// records how many there are, so stale volumes of an earlier, longer save are never read. The key
// is PBKDF2-SHA256 of the password with the salt; a wrong password fails the index's tag.

using RendaZo.Core;

namespace RendaZo.Formats.Dsim;

/// <summary>RendaZo's own compressed, optionally encrypted and split image format.</summary>
public sealed class DsimImageFormat : IImageFormat
{
    public string Name => "DSIM";

    public IReadOnlyList<string> Extensions { get; } = [".dsim"];

    public bool CanCreate => true;

    /// <summary>True for a file that starts with a DSIM header of a known version, whatever its name.</summary>
    public bool CanOpen(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var stream = File.OpenRead(path);
            return DsimHeader.TryRead(stream, out _);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Opens an image without a password; an encrypted one is refused with a message that says so.</summary>
    public IImageSession Open(string path) => Open(path, null);

    /// <summary>Opens an image; the password is needed only when the image was written with one.</summary>
    public IImageSession Open(string path, string? password) => DsimSession.Open(path, password);

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null) =>
        DsimWriter.Write(outputPath, request, job);

    /// <summary>The file holding volume <paramref name="index"/>: the .dsim itself, then .d01, .d02 ….</summary>
    internal static string VolumePath(string firstPath, int index) =>
        index == 0 ? firstPath : Path.ChangeExtension(firstPath, $".d{index:00}");
}
