/*
 * Copies files out of an image's directory tree to local disk and supplies the plumbing around
 * that: raw sector reads, ISO recognition, localised progress wording, background jobs and
 * synthetic directory entries. ExtractEntry flattens an entry to its files, places each one under
 * the destination through SafePaths.CombineUnder and copies it with StreamCopy.CopyToFile. It
 * wraps the caller's context in SliceJobContext so per-file progress becomes progress over the
 * whole extraction. JobScheduler runs work on the thread pool with a SchedulerJobContext whose
 * Report throws once the job is cancelled and otherwise updates the Job, which raises Changed for
 * listeners. The overlay, virtual and relocated entries implement IDirectoryEntry, so they can be
 * extracted like any other entry.
 */
namespace RendaZo.Core;

/// <summary>
/// Directory extraction over the neutral entry interfaces rather than one adapter.
/// </summary>
public static class ImageSessionExtensions
{
    /// <summary>
    /// Turns one file's progress into overall progress. With 300 bytes copied before this file,
    /// 1000 in total and the file reporting 200 bytes done, it reports 500 bytes and 50 percent.
    /// The message passed to Report is replaced by the fixed one, and when the total is zero the
    /// file's own percent is passed through.
    /// </summary>
    private sealed class SliceJobContext : IJobContext
    {
        private readonly IJobContext _inner;
        private readonly long _copiedBefore;
        private readonly long _total;
        private readonly string _message;

        public SliceJobContext(IJobContext inner, long copiedBefore, long total, string message)
        {
            _inner = inner;
            _copiedBefore = copiedBefore;
            _total = total;
            _message = message;
        }

        /// <summary>
        /// Cancellation comes from the wrapped context, so cancelling the outer job also stops the
        /// per-file copy.
        /// </summary>
        public CancellationToken CancellationToken => _inner.CancellationToken;

        public void Report(double percent, string message, long bytesDone = 0, long bytesTotal = 0)
        {
            var overall = _copiedBefore + bytesDone;
            _inner.Report(_total == 0 ? percent : overall * 100.0 / _total, _message, overall, _total);
        }
    }

    /// <summary>
    /// Copies every file beneath the entry, or the entry itself when it is a file. Cancellation is
    /// checked before each file and during each copy, and a name clash at the destination yields a
    /// numbered file instead of an overwrite.
    /// </summary>
    public static void ExtractEntry(this IDirectoryEntry entry, string destinationDirectory, IJobContext? job = null)
    {
        var context = job.OrNull();
        // The list is built once so that sizes can be summed for the meter before anything is
        // copied.
        var files = FlattenFiles(entry).ToList();
        // Track bytes across *all* files rather than overwriting the meter with each file's length.
        var total = files.Sum(f => f.Size);
        long copied = 0;
        foreach (var file in files)
        {
            context.ThrowIfCancellationRequested();
            // Strips the entry's own path from each file path, so extracting "/docs" turns
            // "/docs/a/b.txt" into "a/b.txt"; at the root only the leading slash goes.
            var relative = entry.FullPath == "/" ? file.FullPath.TrimStart('/') : file.FullPath[entry.FullPath.Length..].TrimStart('/');
            // Extracting a single file leaves nothing after the prefix, so the file's own name is
            // used instead.
            if (string.IsNullOrEmpty(relative)) relative = file.Name;
            // Throws ImageFormatException for "." or ".." segments, rooted paths, or anything that
            // would resolve outside the destination.
            var output = SafePaths.CombineUnder(destinationDirectory, relative);
            // Announces the file before its copy starts, with the bytes completed so far; a zero
            // total reports 0 rather than dividing by zero.
            context.Report(total == 0 ? 0 : copied * 100.0 / total, JobMessages.Extracting(file.FullPath), copied, total);
            using var stream = file.OpenRead();
            // StreamCopy.Copy throws EndOfStreamException if a file with a positive size yields a
            // different number of bytes.
            StreamCopy.CopyToFile(stream, output, file.Size,
                new SliceJobContext(context, copied, total, JobMessages.Extracting(file.FullPath)), JobMessages.Extracting(file.FullPath));
            // Advances by the declared size, so the next file's slice starts where this one's was
            // meant to end.
            copied += file.Size;
        }
        // An empty directory still exists after extraction.
        if (files.Count == 0 && entry.IsDirectory)
            Directory.CreateDirectory(SafePaths.CombineUnder(destinationDirectory, entry.Name));
        // The final report always reads 100 percent, including for a tree with no files.
        context.Report(100, JobMessages.Extracted, copied, total);
    }

    public static IEnumerable<IDirectoryEntry> FlattenFiles(this IDirectoryEntry entry)
    {
        // A file entry yields itself. Directories are walked depth-first and lazily and are never
        // yielded themselves, so an empty subdirectory produces nothing.
        if (!entry.IsDirectory)
        {
            yield return entry;
            yield break;
        }
        foreach (var child in entry.GetChildren())
            foreach (var file in FlattenFiles(child))
                yield return file;
    }
}

/// <summary>Byte-level access to a raw sector image.</summary>
public sealed class FileRawImageAccess : IRawImageAccess, IDisposable
{
    private readonly Stream _stream;
    /// <summary>
    /// Decides whether Dispose closes the stream; the path constructor sets it because it opened
    /// the stream itself.
    /// </summary>
    private readonly bool _own;

    /// <summary>
    /// Opens the file read-only, uses a default sector size of 2048 bytes and takes ownership of
    /// the stream.
    /// </summary>
    public FileRawImageAccess(string path, int sectorSize = 2048)
        : this(File.OpenRead(path), sectorSize, own: true) { }

    public FileRawImageAccess(Stream stream, int sectorSize, bool own)
    {
        _stream = stream;
        _own = own;
        SectorSize = sectorSize;
    }

    public int SectorSize { get; }
    public long Length => _stream.Length;
    public int Read(long offset, byte[] buffer, int index, int count)
    {
        // The position is set on every call, so a read doesn't depend on earlier reads; a short
        // read returns fewer bytes than requested.
        _stream.Position = offset;
        return _stream.Read(buffer, index, count);
    }
    public void Dispose()
    {
        if (_own) _stream.Dispose();
    }
}

/// <summary>Recognises disc images by their evidence instead of guessing from an extension.</summary>
public static class IsoSignature
{
    /// <summary>True when the file carries an ISO 9660 volume descriptor at sector 16.</summary>
    public static bool LooksLikeIso(string path)
    {
        // Any failure to open or read, such as a missing or locked file, counts as not an ISO.
        try
        {
            using var stream = File.OpenRead(path);
            return LooksLikeIso(stream);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool LooksLikeIso(Stream stream)
    {
        // Sector 16 at 2048 bytes starts at 32768, and the signature occupies bytes 32769 to
        // 32773, so a shorter or unseekable stream can't hold it.
        if (!stream.CanSeek || stream.Length < 32774) return false;
        var original = stream.Position;
        try
        {
            // The descriptor is "CD001" at offset 1 of its sector; sector 16 holds the primary one.
            stream.Seek(32769, SeekOrigin.Begin);
            var buffer = new byte[5];
            return stream.Read(buffer, 0, 5) == 5 && buffer[0] == 0x43 && buffer[1] == 0x44 && buffer[2] == 0x30 && buffer[3] == 0x30 && buffer[4] == 0x31;
        }
        finally
        {
            // The caller's position is restored whether or not the read succeeds.
            stream.Seek(original, SeekOrigin.Begin);
        }
    }
}

/// <summary>
/// The vocabulary of operation progress. Kept in one place so every engine is described with the same words.
/// </summary>
public static class JobMessages
{
    /// <summary>
    /// Each member looks up its text when it is read rather than storing it; the members that take
    /// an argument pass it to L.F with their key.
    /// </summary>
    public static string Done => RendaZo.Localization.L.T("Progress.Done");
    public static string Canceled => RendaZo.Localization.L.T("Progress.Canceled");
    public static string Copying => RendaZo.Localization.L.T("Progress.Copying");
    public static string Extracting(string path) => RendaZo.Localization.L.F("Progress.Extracting", path);
    public static string Extracted => RendaZo.Localization.L.T("Progress.Extracted");
    public static string Hashing => RendaZo.Localization.L.T("Progress.Hashing");
    public static string Adding(string path) => RendaZo.Localization.L.F("Progress.Adding", path);
    public static string WritingIso => RendaZo.Localization.L.T("Progress.WritingIso");
    public static string IsoCreated => RendaZo.Localization.L.T("Progress.IsoCreated");
    public static string StagingUdf => RendaZo.Localization.L.T("Progress.StagingUdf");
    public static string BuildingUdf => RendaZo.Localization.L.T("Progress.BuildingUdf");
    public static string UdfCreated => RendaZo.Localization.L.T("Progress.UdfCreated");
    public static string Staging(string path) => RendaZo.Localization.L.F("Progress.Staging", path);
    public static string WritingUdf => RendaZo.Localization.L.T("Progress.WritingUdf");
    public static string Packing(string path) => RendaZo.Localization.L.F("Progress.Packing", path);
    public static string WritingDsim => RendaZo.Localization.L.T("Progress.WritingDsim");
    public static string DsimCreated => RendaZo.Localization.L.T("Progress.DsimCreated");
    public static string CopiedIso => RendaZo.Localization.L.T("Progress.CopiedIso");
    public static string ConvertForMount => RendaZo.Localization.L.T("Progress.ConvertForMount");
    public static string FormatFat32 => RendaZo.Localization.L.T("Progress.FormatFat32");
    public static string OpeningIso => RendaZo.Localization.L.T("Progress.OpeningIso");
    public static string WritingFile(string path) => RendaZo.Localization.L.F("Progress.WritingFile", path);
    public static string UsbReady => RendaZo.Localization.L.T("Progress.UsbReady");
    public static string ExtractWim => RendaZo.Localization.L.T("Progress.ExtractWim");
    public static string FormatNtfs => RendaZo.Localization.L.T("Progress.FormatNtfs");
    public static string ApplyDism => RendaZo.Localization.L.T("Progress.ApplyDism");
    public static string WritingBoot => RendaZo.Localization.L.T("Progress.WritingBoot");
    public static string WindowsInstalled => RendaZo.Localization.L.T("Progress.WindowsInstalled");
    public static string BootFilesPresent => RendaZo.Localization.L.T("Progress.BootFilesPresent");
    public static string BootUpdateSkipped(string detail) => RendaZo.Localization.L.F("Progress.BootUpdateSkipped", detail);
    public static string OpenRecorder => RendaZo.Localization.L.T("Progress.OpenRecorder");
    public static string SimulateOpened => RendaZo.Localization.L.T("Progress.SimulateOpened");
    public static string Burning => RendaZo.Localization.L.T("Progress.Burning");
    public static string BurnFinished => RendaZo.Localization.L.T("Progress.BurnFinished");
    public static string Erasing => RendaZo.Localization.L.T("Progress.Erasing");
    public static string DiscErased => RendaZo.Localization.L.T("Progress.DiscErased");
    public static string ReadingDisc => RendaZo.Localization.L.T("Progress.ReadingDisc");
    public static string Ffmpeg => RendaZo.Localization.L.T("Progress.Ffmpeg");
    public static string AudioConverted => RendaZo.Localization.L.T("Progress.AudioConverted");
    public static string MountingWim => RendaZo.Localization.L.T("Progress.MountingWim");
    public static string WimMounted => RendaZo.Localization.L.T("Progress.WimMounted");
    public static string SavingWim => RendaZo.Localization.L.T("Progress.SavingWim");
    public static string DiscardingWim => RendaZo.Localization.L.T("Progress.DiscardingWim");
    public static string WimUnmounted => RendaZo.Localization.L.T("Progress.WimUnmounted");
    public static string AddingDriver => RendaZo.Localization.L.T("Progress.AddingDriver");
    public static string DriverAdded => RendaZo.Localization.L.T("Progress.DriverAdded");
    public static string AddingPackage => RendaZo.Localization.L.T("Progress.AddingPackage");
    public static string PackageAdded => RendaZo.Localization.L.T("Progress.PackageAdded");
}

/// <summary>One unit of background work: progress, status and cancellation.</summary>
public sealed class Job
{
    /// <summary>
    /// Guards status, percent and message, which the worker writes and other threads may read.
    /// </summary>
    private readonly object _gate = new();
    private double _percent;
    private string _message = "";
    private JobStatus _status;

    public Guid Id { get; } = Guid.NewGuid();

    internal Job(string name, CancellationTokenSource cancellation)
    {
        Name = name;
        Cancellation = cancellation;
    }

    public string Name { get; }
    internal CancellationTokenSource Cancellation { get; }

    public JobStatus Status
    {
        get { lock (_gate) return _status; }
        // Changed is raised outside the lock, on whichever thread set the status.
        internal set { lock (_gate) _status = value; Changed?.Invoke(this, EventArgs.Empty); }
    }

    public double Percent
    {
        get { lock (_gate) return _percent; }
        private set { lock (_gate) _percent = value; }
    }

    public string Message
    {
        get { lock (_gate) return _message; }
        private set { lock (_gate) _message = value; }
    }

    public long BytesDone { get; private set; }
    public long BytesTotal { get; private set; }
    public Exception? Error { get; internal set; }

    public event EventHandler? Changed;

    /// <summary>
    /// Only signals the token; running work stops at its next cancellation check or Report call.
    /// </summary>
    public void Cancel() => Cancellation.Cancel();

    internal void Update(double percent, string message, long bytesDone, long bytesTotal)
    {
        // Out-of-range values are pinned, so 120 becomes 100 and -5 becomes 0.
        Percent = Math.Clamp(percent, 0, 100);
        Message = message;
        BytesDone = bytesDone;
        BytesTotal = bytesTotal;
        // All four values are set before Changed fires, so handlers see the new values.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Runs work off the UI thread and tracks each job's progress, cancellation and outcome.
/// </summary>
public sealed class JobScheduler
{
    private readonly object _gate = new();
    private readonly List<Job> _jobs = new();

    public event EventHandler? JobsChanged;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while new jobs are added.
    /// </summary>
    public IReadOnlyList<Job> Jobs { get { lock (_gate) return _jobs.ToArray(); } }

    /// <summary>The most recent job still waiting or running.</summary>
    public Job? ActiveJob => Jobs.LastOrDefault(j => j.Status <= JobStatus.Running);

    /// <summary>
    /// Synchronous work is wrapped so that it returns a completed task; it still runs on the pool
    /// thread started by the other overload.
    /// </summary>
    public Job Run(string name, Action<IJobContext> work)
        => Run(name, job => { work(job); return Task.CompletedTask; });

    public Job Run(string name, Func<IJobContext, Task> work)
    {
        var cancellation = new CancellationTokenSource();
        var job = new Job(name, cancellation);
        // The job is listed and JobsChanged is raised before the work is queued, so Run returns a
        // job that is already visible while its status is still the default until the pool thread
        // sets Running.
        lock (_gate) _jobs.Add(job);
        JobsChanged?.Invoke(this, EventArgs.Empty);
        // The delegate always runs, so a job cancelled before the pool starts it still ends as
        // Canceled, without running its work.
        _ = Task.Run(async () =>
        {
            var context = new SchedulerJobContext(job);
            job.Status = JobStatus.Running;
            try
            {
                context.ThrowIfCancellationRequested();
                await work(context).ConfigureAwait(false);
                // On success the bar is forced to 100 percent, and the last reported byte counts
                // are kept.
                job.Update(100, JobMessages.Done, job.BytesDone, job.BytesTotal);
                job.Status = JobStatus.Succeeded;
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException counts as cancellation, whether or not it came
                // from this job's token; the percent reached is kept.
                job.Status = JobStatus.Canceled;
                job.Update(job.Percent, JobMessages.Canceled, job.BytesDone, job.BytesTotal);
            }
            catch (Exception ex)
            {
                // Error is set before Status, so listeners woken by the status change can already
                // read it; the exception's message becomes the job's message.
                job.Error = ex;
                job.Status = JobStatus.Failed;
                job.Update(job.Percent, ex.Message, job.BytesDone, job.BytesTotal);
            }
            finally
            {
                // Raised for every outcome, so a listener can refresh its list whenever any job
                // ends.
                JobsChanged?.Invoke(this, EventArgs.Empty);
            }
        });
        return job;
    }

    private sealed class SchedulerJobContext : IJobContext
    {
        private readonly Job _job;
        public SchedulerJobContext(Job job) => _job = job;
        public CancellationToken CancellationToken => _job.Cancellation.Token;
        public void Report(double percent, string message, long bytesDone = 0, long bytesTotal = 0)
        {
            // Reporting is also a cancellation point: once the job is cancelled, the next Report
            // throws and the job ends as Canceled.
            CancellationToken.ThrowIfCancellationRequested();
            _job.Update(percent, message, bytesDone, bytesTotal);
        }
    }
}

/// <summary>A directory whose children are a primary directory's children plus extra entries not already named there.</summary>
public sealed class OverlayDirectoryEntry : IDirectoryEntry
{
    private readonly IDirectoryEntry _primary;
    private readonly IReadOnlyList<IDirectoryEntry> _extra;

    public OverlayDirectoryEntry(IDirectoryEntry primary, IReadOnlyList<IDirectoryEntry> extra)
    {
        _primary = primary;
        _extra = extra;
        Name = primary.Name;
        FullPath = primary.FullPath;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory => true;
    public long Size => 0;
    public DateTime? LastWriteTimeUtc => _primary.LastWriteTimeUtc;

    /// <summary>
    /// All primary children come first. An extra is yielded only if no earlier child has its name,
    /// ignoring case, so primary {A, b} with extra {B, c} gives A, b, c.
    /// </summary>
    public IEnumerable<IDirectoryEntry> GetChildren()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in _primary.GetChildren()) { seen.Add(child.Name); yield return child; }
        foreach (var child in _extra)
            if (seen.Add(child.Name)) yield return child;
    }

    /// <summary>
    /// Required by IDirectoryEntry, but an overlay is always a directory and has no data.
    /// </summary>
    public Stream OpenRead(long maxBytes = -1) => throw new InvalidOperationException("Cannot open a directory as a stream.");
}

/// <summary>A directory with a fixed list of children.</summary>
public sealed class VirtualDirectoryEntry : IDirectoryEntry
{
    private readonly IReadOnlyList<IDirectoryEntry> _children;

    public VirtualDirectoryEntry(string name, string fullPath, IReadOnlyList<IDirectoryEntry> children)
    {
        Name = name;
        FullPath = fullPath;
        _children = children;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory => true;
    public long Size => 0;
    public DateTime? LastWriteTimeUtc => null;

    /// <summary>
    /// Returns the list given to the constructor as it is.
    /// </summary>
    public IEnumerable<IDirectoryEntry> GetChildren() => _children;
    public Stream OpenRead(long maxBytes = -1) => throw new InvalidOperationException("Cannot open a directory as a stream.");
}

/// <summary>
/// A directory entry under a different name or path than the one it delegates to. Children are re-rooted
/// beneath the new path, and every other property and the data are forwarded untouched.
/// </summary>
internal sealed class RelocatedEntry : IDirectoryEntry
{
    private readonly IDirectoryEntry _inner;

    public RelocatedEntry(IDirectoryEntry inner, string name, string fullPath)
    {
        _inner = inner;
        Name = name;
        // The new path is normalised, while the name is kept as given.
        FullPath = ImagePaths.Normalize(fullPath);
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory => _inner.IsDirectory;
    public long Size => _inner.Size;
    public DateTime? LastWriteTimeUtc => _inner.LastWriteTimeUtc;

    public IEnumerable<IDirectoryEntry> GetDirectories()
    {
        foreach (var child in _inner.GetDirectories())
            yield return new RelocatedEntry(child, child.Name, ImagePaths.Combine(FullPath, child.Name));
    }

    public IEnumerable<IDirectoryEntry> GetChildren()
    {
        foreach (var child in _inner.GetChildren())
            yield return new RelocatedEntry(child, child.Name, ImagePaths.Combine(FullPath, child.Name));
    }

    /// <summary>
    /// Reads go straight to the wrapped entry, so relocation changes only names and paths.
    /// </summary>
    public Stream OpenRead(long maxBytes = -1) => _inner.OpenRead(maxBytes);
}
