using System.Buffers.Binary;
using System.Security.Cryptography;
using RendaZo.Core;
using ZstdSharp;

namespace RendaZo.Formats.Dsim;

/// <summary>The fixed header at the start of a DSIM image (layout in DsimImageFormat.cs).</summary>
internal sealed class DsimHeader
{
    public const int Size = 48;
    public const byte Version = 1;
    public const byte FlagZstd = 1;
    public const byte FlagAesGcm = 2;
    /// <summary>Raw bytes per file record.</summary>
    public const int ChunkSize = 64 * 1024;

    private static ReadOnlySpan<byte> Magic => "DSIM"u8;

    public byte Flags { get; init; }
    public int VolumeCount { get; set; }
    public int Rounds { get; init; }
    public long VolumeSize { get; init; }
    public long IndexOffset { get; set; }
    public byte[] Salt { get; init; } = new byte[16];

    public bool Zstd => (Flags & FlagZstd) != 0;
    public bool Encrypted => (Flags & FlagAesGcm) != 0;

    public byte[] ToBytes()
    {
        var bytes = new byte[Size];
        Magic.CopyTo(bytes);
        bytes[4] = Version;
        bytes[5] = Flags;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), VolumeCount);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), Rounds);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16), VolumeSize);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(24), IndexOffset);
        Salt.CopyTo(bytes, 32);
        return bytes;
    }

    /// <summary>Reads a header from the stream's start; false when the bytes are not one.</summary>
    public static bool TryRead(Stream stream, out DsimHeader header)
    {
        header = null!;
        var bytes = new byte[Size];
        if (stream.ReadAtLeast(bytes, Size, throwOnEndOfStream: false) < Size) return false;
        if (!bytes.AsSpan(0, 4).SequenceEqual(Magic) || bytes[4] != Version) return false;
        header = new DsimHeader
        {
            Flags = bytes[5],
            VolumeCount = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8)),
            Rounds = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12)),
            VolumeSize = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(16)),
            IndexOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(24)),
            Salt = bytes[32..48]
        };
        return true;
    }
}

/// <summary>Turns raw record bytes into stored ones and back: zstd, then AES-GCM.</summary>
internal sealed class DsimCodec
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>OWASP's current advice for PBKDF2-HMAC-SHA256.</summary>
    public const int DefaultRounds = 600_000;

    private readonly bool _zstd;
    private readonly byte[]? _key;

    public DsimCodec(DsimHeader header, string? password)
    {
        _zstd = header.Zstd;
        if (header.Encrypted)
            _key = Rfc2898DeriveBytes.Pbkdf2(password!, header.Salt, header.Rounds, HashAlgorithmName.SHA256, 32);
    }

    public byte[] Seal(ReadOnlySpan<byte> raw, long offset)
    {
        var plain = raw.ToArray();
        if (_zstd)
        {
            using var zstd = new Compressor();
            plain = zstd.Wrap(raw).ToArray();
        }
        if (_key is null) return plain;

        var stored = new byte[NonceSize + TagSize + plain.Length];
        var nonce = stored.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, stored.AsSpan(NonceSize + TagSize), stored.AsSpan(NonceSize, TagSize), Associated(offset));
        return stored;
    }

    /// <summary>
    /// The raw bytes of a stored record; a failed tag means a wrong password or a damaged image,
    /// which cannot be told apart.
    /// </summary>
    public byte[] Open(byte[] stored, long offset)
    {
        var plain = stored;
        if (_key is not null)
        {
            if (stored.Length < NonceSize + TagSize) throw DsimSession.Damaged();
            plain = new byte[stored.Length - NonceSize - TagSize];
            // AesGcm is not safe to share between threads, and entries are read from several.
            using var aes = new AesGcm(_key, TagSize);
            try
            {
                aes.Decrypt(stored.AsSpan(0, NonceSize), stored.AsSpan(NonceSize + TagSize),
                    stored.AsSpan(NonceSize, TagSize), plain, Associated(offset));
            }
            catch (AuthenticationTagMismatchException ex)
            {
                throw new ImageFormatException("The password is wrong, or the DSIM image is damaged.", ex);
            }
        }
        if (!_zstd) return plain;
        try
        {
            using var zstd = new Decompressor();
            return zstd.Unwrap(plain).ToArray();
        }
        catch (ZstdException ex)
        {
            throw new ImageFormatException("The DSIM image is damaged.", ex);
        }
    }

    private static byte[] Associated(long offset)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, offset);
        return bytes;
    }
}

/// <summary>
/// Writes the image as one byte stream, starting a new volume file each time the current one
/// reaches the volume size. The first volume stays open so the header can be finished last.
/// </summary>
internal sealed class DsimVolumeWriter : IDisposable
{
    private readonly string _firstPath;
    private readonly long _volumeSize;
    private readonly FileStream _first;
    private FileStream _current;
    private long _currentLength;

    public DsimVolumeWriter(string firstPath, long volumeSize)
    {
        _firstPath = firstPath;
        _volumeSize = volumeSize;
        _first = _current = File.Create(firstPath);
        VolumeCount = 1;
    }

    public long Position { get; private set; }
    public int VolumeCount { get; private set; }

    public void Write(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            if (_volumeSize > 0 && _currentLength == _volumeSize)
            {
                if (_current != _first) _current.Dispose();
                _current = File.Create(DsimImageFormat.VolumePath(_firstPath, VolumeCount++));
                _currentLength = 0;
            }
            var count = _volumeSize > 0 ? (int)Math.Min(data.Length, _volumeSize - _currentLength) : data.Length;
            _current.Write(data[..count]);
            _currentLength += count;
            Position += count;
            data = data[count..];
        }
    }

    /// <summary>Writes a record and returns the offset it starts at.</summary>
    public long WriteRecord(byte[] stored)
    {
        var offset = Position;
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, stored.Length);
        Write(length);
        Write(stored);
        return offset;
    }

    /// <summary>Rewrites the header, which always lies whole in the first volume.</summary>
    public void FinishHeader(DsimHeader header)
    {
        _first.Position = 0;
        _first.Write(header.ToBytes());
    }

    public void Dispose()
    {
        if (_current != _first) _current.Dispose();
        _first.Dispose();
    }
}

/// <summary>The volumes of an opened image read as one byte stream; callers serialise access.</summary>
internal sealed class DsimVolumes : IDisposable
{
    private readonly FileStream[] _files;
    private readonly long[] _starts;

    public DsimVolumes(FileStream[] files)
    {
        _files = files;
        _starts = new long[files.Length];
        for (var i = 1; i < files.Length; i++) _starts[i] = _starts[i - 1] + files[i - 1].Length;
        Length = _starts[^1] + files[^1].Length;
    }

    public long Length { get; }

    /// <summary>The stored bytes of the record at <paramref name="offset"/>, and the offset after it.</summary>
    public (byte[] Stored, long Next) ReadRecord(long offset)
    {
        var stored = new byte[RecordLength(offset)];
        Read(offset + 4, stored);
        return (stored, offset + 4 + stored.Length);
    }

    /// <summary>The offset after the record at <paramref name="offset"/>, read from its length alone.</summary>
    public long SkipRecord(long offset) => offset + 4 + RecordLength(offset);

    private int RecordLength(long offset)
    {
        Span<byte> prefix = stackalloc byte[4];
        Read(offset, prefix);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length < 0 || offset + 4 + length > Length) throw DsimSession.Damaged();
        return length;
    }

    private void Read(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > Length) throw DsimSession.Damaged();
        while (buffer.Length > 0)
        {
            // The last volume whose start is at or before the offset holds it; none is empty.
            var index = Array.BinarySearch(_starts, offset);
            if (index < 0) index = ~index - 1;
            var file = _files[index];
            file.Position = offset - _starts[index];
            var count = (int)Math.Min(buffer.Length, file.Length - file.Position);
            file.ReadExactly(buffer[..count]);
            offset += count;
            buffer = buffer[count..];
        }
    }

    public void Dispose()
    {
        foreach (var file in _files) file.Dispose();
    }
}
