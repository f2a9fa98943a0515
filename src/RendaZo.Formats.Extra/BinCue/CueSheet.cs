using RendaZo.Core;
using RendaZo.Formats.Extra;

namespace RendaZo.Formats.BinCue;

/// <summary>Reads a cue sheet's FILE, TRACK and INDEX lines to find the first data track.</summary>
internal static class CueSheet
{
    /// <summary>One TRACK of the sheet; frame numbers count from the start of its FILE.</summary>
    private sealed class Track(string dataPath, int sectorSize, int userOffset)
    {
        public string DataPath { get; } = dataPath;
        public int SectorSize { get; } = sectorSize;
        /// <summary>Where the 2048 user bytes sit in a sector; -1 for audio.</summary>
        public int UserOffset { get; } = userOffset;
        /// <summary>The first INDEX listed (00 when there is a pregap in the file), where the track's sectors begin.</summary>
        public long? FirstFrame { get; set; }
        public long? StartFrame { get; set; }
    }

    /// <summary>The data file of the first data track and where its user data lies.</summary>
    public sealed record DataTrack(string DataPath, OpticalLayout Layout);

    public static DataTrack ReadDataTrack(string cuePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(cuePath)) ?? ".";
        var tracks = new List<Track>();
        string? file = null;
        foreach (var text in File.ReadLines(cuePath))
        {
            var line = text.Trim();
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) continue;
            switch (words[0].ToUpperInvariant())
            {
                case "FILE":
                    // The name may be quoted and hold spaces; the file type follows it.
                    var open = line.IndexOf('"');
                    var close = line.LastIndexOf('"');
                    file = Path.Combine(directory, close > open && open >= 0 ? line[(open + 1)..close] : words[1]);
                    break;
                case "TRACK" when words.Length >= 3:
                    var (size, offset) = words[2].ToUpperInvariant() switch
                    {
                        "MODE1/2048" => (2048, 0),
                        "MODE1/2352" => (2352, 16),
                        // Form 1 user data follows the 8-byte subheader.
                        "MODE2/2352" => (2352, 24),
                        "AUDIO" => (2352, -1),
                        var mode => throw new ImageFormatException($"Track mode '{mode}' is not supported.")
                    };
                    tracks.Add(new Track(file ?? throw new ImageFormatException($"'{cuePath}' has a TRACK before any FILE."), size, offset));
                    break;
                case "INDEX" when words.Length >= 3 && tracks.Count > 0:
                    var frame = Frames(words[2]);
                    tracks[^1].FirstFrame ??= frame;
                    if (int.TryParse(words[1], out var number) && number == 1) tracks[^1].StartFrame = frame;
                    break;
            }
        }

        var index = tracks.FindIndex(track => track.UserOffset >= 0);
        if (index < 0) throw new ImageFormatException($"'{cuePath}' has no data track.");
        var data = tracks[index];
        if (data.StartFrame is null) throw new ImageFormatException($"'{cuePath}' gives no INDEX 01 for its data track.");
        if (!File.Exists(data.DataPath)) throw new ImageFormatException($"'{data.DataPath}' named by '{cuePath}' was not found.");

        // Tracks of one file lie back to back, each in its own sector size, so the data track's
        // byte offset adds up the sectors of the tracks before it in that file.
        var inFile = tracks.Where(track => track.DataPath == data.DataPath).ToList();
        if (inFile.Any(track => track.FirstFrame is null)) throw new ImageFormatException($"'{cuePath}' has a TRACK without INDEX.");
        var position = inFile.IndexOf(data);
        long start = 0, frameAt = 0;
        var sizeAt = inFile[0].SectorSize;
        foreach (var track in inFile.Take(position + 1))
        {
            var first = track.FirstFrame!.Value;
            start += (first - frameAt) * sizeAt;
            frameAt = first;
            sizeAt = track.SectorSize;
        }
        start += (data.StartFrame.Value - frameAt) * data.SectorSize;

        // The track ends where the next one in the file begins, else at the end of the file.
        var fileLength = new FileInfo(data.DataPath).Length;
        var end = position + 1 < inFile.Count
            ? start + (inFile[position + 1].FirstFrame!.Value - data.StartFrame.Value) * data.SectorSize
            : fileLength;
        var sectors = Math.Max(0, Math.Min(end, fileLength) - start) / data.SectorSize;
        return new DataTrack(data.DataPath, new OpticalLayout(data.SectorSize, data.UserOffset, 2048, start, sectors * 2048));
    }

    /// <summary>mm:ss:ff at 75 frames a second.</summary>
    private static long Frames(string msf)
    {
        var parts = msf.Split(':');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var minutes) || !int.TryParse(parts[1], out var seconds) ||
            !int.TryParse(parts[2], out var frames))
            throw new ImageFormatException($"'{msf}' is not an mm:ss:ff time.");
        return (minutes * 60L + seconds) * 75 + frames;
    }
}
