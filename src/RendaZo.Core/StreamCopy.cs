namespace RendaZo.Core;

/// <summary>
/// Copies a source to a destination in bounded chunks with progress and cancellation,
/// so large streams are never loaded whole into memory.
/// </summary>
public static class StreamCopy
{
    public const int BufferSize = 64 * 1024;

    /// <summary>
    /// Copies exactly <paramref name="totalBytes"/> bytes from <paramref name="source"/> to
    /// <paramref name="destination"/>. The caller is responsible for seek positions.
    /// </summary>
    public static void Copy(Stream source, Stream destination, long? totalBytes, IJobContext job, string? message = null)
    {
        var context = job.OrNull();
        message ??= JobMessages.Copying;
        var buffer = new byte[BufferSize];
        long copied = 0;
        // Without a known total and a seekable source, no progress is reported until the final
        // 100.
        var total = totalBytes ?? (source.CanSeek ? Math.Max(0, source.Length - source.Position) : 0);
        int read;
        // Reads until end of stream; totalBytes only sets the meter and check, it does not stop
        // reading early.
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            context.ThrowIfCancellationRequested();
            destination.Write(buffer, 0, read);
            copied += read;
            if (total > 0)
                context.Report(copied * 100.0 / total, message, copied, total);
        }
        // A short or long copy against a positive expected size throws; zero or null skips the
        // check.
        if (totalBytes.HasValue && totalBytes.Value > 0 && copied != totalBytes.Value)
            throw new EndOfStreamException($"Expected {totalBytes} bytes but copied {copied}.");
        context.Report(100, message, copied, total);
    }

    public static void CopyToFile(Stream source, string destinationPath, long? totalBytes, IJobContext job, string message)
    {
        // An existing file gets a numbered name instead of being overwritten.
        destinationPath = SafePaths.UniqueFile(destinationPath);
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        using var output = File.Create(destinationPath);
        Copy(source, output, totalBytes, job, message);
    }
}
