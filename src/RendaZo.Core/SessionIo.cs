namespace RendaZo.Core;

/// <summary>
/// Shared, serialised byte access for session adapters, so concurrent reads of one underlying stream
/// never interleave seek and read.
/// </summary>
public static class SessionIo
{
    /// <summary>Opens a fresh stream and copies at most <paramref name="maxBytes"/> into memory.</summary>
    public static Stream Buffer(object gate, Func<Stream> open, long maxBytes = -1)
    {
        // The whole open-and-copy runs under the gate, so one adapter's reads never interleave.
        lock (gate)
        {
            using var inner = open();
            var memory = new MemoryStream();
            Copy(inner, memory, maxBytes);
            memory.Position = 0;
            return memory;
        }
    }

    /// <summary>Limits any <see cref="Stream"/> to a preview prefix.</summary>
    public static Stream Limit(Stream stream, long maxBytes)
    {
        // A negative limit means no limit, and the original stream is returned undisposed.
        if (maxBytes < 0) return stream;
        var memory = new MemoryStream();
        try
        {
            Copy(stream, memory, maxBytes);
            memory.Position = 0;
            return memory;
        }
        finally
        {
            // The source is always disposed once buffered, even if copying throws.
            stream.Dispose();
        }
    }

    public static void Copy(Stream source, Stream destination, long maxBytes = -1)
    {
        // Negative means unbounded; zero copies nothing.
        var remaining = maxBytes < 0 ? long.MaxValue : maxBytes;
        var buffer = new byte[StreamCopy.BufferSize];
        while (remaining > 0)
        {
            // The cast is safe because remaining is below the buffer length here.
            var request = remaining > buffer.Length ? buffer.Length : (int)remaining;
            var read = source.Read(buffer, 0, request);
            if (read <= 0) break;
            destination.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>Snapshots a session-backed enumeration while holding the session lock.</summary>
    public static List<T> Snapshot<T>(object gate, Func<IEnumerable<T>> items)
    {
        // Enumerated fully inside the lock, since lazy sequences would otherwise run after
        // release.
        lock (gate) return items().ToList();
    }

    /// <summary>Runs session work while holding the adapter gate.</summary>
    public static T Locked<T>(object gate, Func<T> work)
    {
        lock (gate) return work();
    }
}
