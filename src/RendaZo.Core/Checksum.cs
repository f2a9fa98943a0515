/*
 * Computes a lower-case hex digest of a stream by reading it in fixed-size chunks, feeding each
 * chunk into an incremental hash and reporting percent and byte counts to a job context that may
 * be null.
 */
using System.Security.Cryptography;

namespace RendaZo.Core;

/// <summary>Hashes streams and image entries in chunks, with progress and cancellation.</summary>
public static class Checksum
{
    /// <summary>Returns the digest as lower-case hex.</summary>
    public static string Compute(Stream stream, HashAlgorithmName algorithm, IJobContext? job)
    {
        var context = job.OrNull();
        using var hash = IncrementalHash.CreateHash(algorithm);
        // Only a seekable stream has a known remaining length; otherwise total is 0, so per-chunk
        // progress is skipped and just the final 100 report is sent.
        var total = stream.CanSeek ? Math.Max(0, stream.Length - stream.Position) : 0;
        var buffer = new byte[StreamCopy.BufferSize];
        long done = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            context.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            done += read;
            if (total > 0) context.Report(done * 100.0 / total, JobMessages.Hashing, done, total);
        }
        context.Report(100, JobMessages.Hashing, done, total);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    public static string Sha256(IDirectoryEntry entry, IJobContext job)
    {
        using var stream = entry.OpenRead();
        return Compute(stream, HashAlgorithmName.SHA256, job);
    }
}
