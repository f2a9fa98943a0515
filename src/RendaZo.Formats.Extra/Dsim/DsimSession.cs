using System.Text;
using RendaZo.Core;
using RendaZo.Formats.Extra;

namespace RendaZo.Formats.Dsim;

/// <summary>An open DSIM image: the index is read once, file data only when an entry is opened.</summary>
internal sealed class DsimSession : IImageSession
{
    private readonly DsimVolumes _volumes;
    private readonly DirectoryNode _root;

    private DsimSession(string path, DsimVolumes volumes, DsimHeader header, DsimCodec codec)
    {
        SourcePath = path;
        _volumes = volumes;
        // Entries share the volume streams, so record reads are serialised.
        var gate = new object();
        var (stored, _) = volumes.ReadRecord(header.IndexOffset);
        var listing = codec.Open(stored, header.IndexOffset);
        string label;
        var entries = new List<DsimEntry>();
        try
        {
            using var reader = new BinaryReader(new MemoryStream(listing), Encoding.UTF8);
            label = reader.ReadString();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var entryPath = ImagePaths.Normalize(reader.ReadString());
                var isDirectory = reader.ReadBoolean();
                var size = reader.ReadInt64();
                var ticks = reader.ReadInt64();
                var offset = reader.ReadInt64();
                entries.Add(new DsimEntry(entryPath, isDirectory, size,
                    ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc), offset, volumes, codec, gate));
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or FormatException or OverflowException)
        {
            throw new ImageFormatException("The DSIM image is damaged.", ex);
        }
        _root = PathTree.Build(entries.Select(entry => (entry.FullPath, (IDirectoryEntry)entry)));

        var files = entries.Count(entry => !entry.IsDirectory);
        var notes = new List<string> { $"{files} file(s)" };
        if (header.Zstd) notes.Add("zstd");
        if (header.Encrypted) notes.Add("AES-256-GCM");
        if (header.VolumeCount > 1) notes.Add($"{header.VolumeCount} volumes");
        Info = new ImageInfo
        {
            VolumeLabel = label,
            ImageSize = volumes.Length,
            FileSystem = "DSIM",
            Notes = string.Join(", ", notes) + "."
        };
    }

    public string SourcePath { get; }
    public string FormatName => "DSIM";
    public ImageInfo Info { get; }
    public IDirectoryEntry Root => _root;

    public static DsimSession Open(string path, string? password)
    {
        DsimHeader header;
        using (var stream = File.OpenRead(path))
        {
            if (!DsimHeader.TryRead(stream, out header))
                throw new ImageFormatException($"'{path}' is not a DSIM image.");
        }
        if (header.IndexOffset < DsimHeader.Size || header.VolumeCount < 1)
            throw new ImageFormatException($"'{path}' is an unfinished DSIM image.");
        if (header.Encrypted && string.IsNullOrEmpty(password))
            throw new ImageFormatException($"'{Path.GetFileName(path)}' is protected by a password.");

        var files = new List<FileStream>();
        try
        {
            for (var i = 0; i < header.VolumeCount; i++)
            {
                var volume = DsimImageFormat.VolumePath(path, i);
                if (!File.Exists(volume))
                    throw new ImageFormatException($"The DSIM volume '{Path.GetFileName(volume)}' is missing.");
                files.Add(File.OpenRead(volume));
                // Every volume but the last is exactly the volume size; a shorter one was cut off.
                if (i < header.VolumeCount - 1 && files[i].Length != header.VolumeSize)
                    throw new ImageFormatException($"The DSIM volume '{Path.GetFileName(volume)}' is incomplete.");
            }
            var volumes = new DsimVolumes(files.ToArray());
            try
            {
                return new DsimSession(path, volumes, header, new DsimCodec(header, password));
            }
            catch
            {
                volumes.Dispose();
                throw;
            }
        }
        catch
        {
            foreach (var file in files) file.Dispose();
            throw;
        }
    }

    public IDirectoryEntry? Find(string imagePath) => _root.Find(imagePath);

    public void Extract(string imagePath, string destinationDirectory, IJobContext? job = null) =>
        (Find(imagePath) ?? throw new FileNotFoundException($"'{imagePath}' was not found in the image."))
            .ExtractEntry(destinationDirectory, job);

    public void Dispose() => _volumes.Dispose();

    internal static ImageFormatException Damaged() => new("The DSIM image is damaged.");
}

/// <summary>A file or folder of the index; folders stand in the tree as PathTree's nodes.</summary>
internal sealed class DsimEntry : IDirectoryEntry
{
    private readonly long _offset;
    private readonly DsimVolumes _volumes;
    private readonly DsimCodec _codec;
    private readonly object _gate;

    public DsimEntry(string fullPath, bool isDirectory, long size, DateTime? lastWriteTimeUtc, long offset,
        DsimVolumes volumes, DsimCodec codec, object gate)
    {
        FullPath = fullPath;
        Name = ImagePaths.GetName(fullPath);
        IsDirectory = isDirectory;
        Size = size;
        LastWriteTimeUtc = lastWriteTimeUtc;
        _offset = offset;
        _volumes = volumes;
        _codec = codec;
        _gate = gate;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public DateTime? LastWriteTimeUtc { get; }
    public IEnumerable<IDirectoryEntry> GetChildren() => [];

    public Stream OpenRead(long maxBytes = -1)
    {
        if (IsDirectory) throw new InvalidOperationException("Cannot open a directory as a stream.");
        return SessionIo.Limit(new DsimFileStream(this), maxBytes);
    }

    /// <summary>
    /// Reads one file's chunks on demand; seekable, since ISO writing positions its sources, and
    /// a seek decodes only the chunk it lands in.
    /// </summary>
    private sealed class DsimFileStream : ReadOnlyViewStream
    {
        private readonly DsimEntry _entry;
        /// <summary>Record offsets of the chunks found so far; the first is the entry's.</summary>
        private readonly List<long> _chunkOffsets;
        private byte[] _chunk = [];
        private int _chunkIndex = -1;

        public DsimFileStream(DsimEntry entry)
        {
            _entry = entry;
            _chunkOffsets = [entry._offset];
        }

        public override long Length => _entry.Size;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= _entry.Size || count == 0) return 0;
            var index = (int)(Position / DsimHeader.ChunkSize);
            if (index != _chunkIndex) Load(index);
            var within = (int)(Position - (long)index * DsimHeader.ChunkSize);
            var read = Math.Min(count, _chunk.Length - within);
            Array.Copy(_chunk, within, buffer, offset, read);
            Position += read;
            return read;
        }

        private void Load(int index)
        {
            // Records vary in length, so a chunk's offset is found by stepping over the ones before it.
            while (_chunkOffsets.Count <= index)
            {
                var previous = _chunkOffsets[^1];
                _chunkOffsets.Add(SessionIo.Locked(_entry._gate, () => _entry._volumes.SkipRecord(previous)));
            }
            var recordOffset = _chunkOffsets[index];
            var (stored, next) = SessionIo.Locked(_entry._gate, () => _entry._volumes.ReadRecord(recordOffset));
            if (_chunkOffsets.Count == index + 1) _chunkOffsets.Add(next);
            var chunk = _entry._codec.Open(stored, recordOffset);
            var expected = Math.Min(DsimHeader.ChunkSize, _entry.Size - (long)index * DsimHeader.ChunkSize);
            if (chunk.Length != expected) throw DsimSession.Damaged();
            _chunk = chunk;
            _chunkIndex = index;
        }
    }
}
