/*
 * Wraps the Windows IMAPI2 COM classes to list optical drives, burn an ISO file, quick-erase media
 * and copy a disc into an ISO file. The classes are created late-bound from their ProgIDs and
 * driven through dynamic. Each public operation first checks for Windows, then builds a recorder
 * bound to a drive ID with CreateRecorder and attaches it to a format object. It reports progress
 * through the job context and releases the COM objects with FinalReleaseComObject. Burning feeds
 * the ISO to IMAPI2 through ManagedIStream, while disc copy uses IMAPI2 only for a blank check and
 * then reads the raw volume by its drive letter.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RendaZo.Core;

namespace RendaZo.Media;

/// <summary>IMAPI2 optical drive enumeration, burning, erasing, and disc-to-ISO extraction (Windows only).</summary>
[SupportedOSPlatform("windows")]
public sealed class ImapiBurner
{
    /// <summary>Enumerate all optical drives known to IMAPI2.</summary>
    public IReadOnlyList<OpticalDriveInfo> ListDrives()
    {
        EnsureWindows();
        // GetTypeFromProgID returns null when the class is not registered, which is turned into an
        // ImageFormatException instead of a later null dereference.
        var masterType = Type.GetTypeFromProgID("IMAPI2.MsftDiscMaster2")
                         ?? throw new ImageFormatException("IMAPI2 is not available.");
        dynamic master = Activator.CreateInstance(masterType) ?? throw new ImageFormatException("Failed to create IMAPI2 disc master.");
        try
        {
            // The dynamic Count is cast to int so the loop bound is a plain integer.
            var count = (int)master.Count;
            var list = new List<OpticalDriveInfo>();
            for (var i = 0; i < count; i++)
            {
                // Each indexed entry is the unique recorder ID string that CreateRecorder and
                // DriveLetterFromId later accept.
                string id = master[i];
                list.Add(new OpticalDriveInfo { Id = id, Name = UniqueName(id, i) });
            }
            return list;
        }
        finally
        {
            Marshal.FinalReleaseComObject(master);
        }
    }

    /// <summary>Burn an ISO file to the recorder. <paramref name="simulate"/> true means a simulation (no media writes).</summary>
    public void BurnIso(string isoPath, string recorderId, bool simulate, IJobContext job)
    {
        EnsureWindows();
        job = job.OrNull();
        job.Report(5, JobMessages.OpenRecorder);

        // The recorder must exist before the writer, because the writer has to be given it before
        // any write.
        dynamic recorder = CreateRecorder(recorderId);
        var writerType = Type.GetTypeFromProgID("IMAPI2.MsftDiscFormat2Data")
                         ?? throw new ImageFormatException("IMAPI2 data format is not available.");
        dynamic writer = Activator.CreateInstance(writerType) ?? throw new ImageFormatException("Failed to create IMAPI2 writer.");
        try
        {
            writer.Recorder = recorder;
            writer.ClientName = "RendaZo";
            // Simulation returns after the recorder and writer are linked, without opening the ISO
            // file, so a missing isoPath is not detected in this mode.
            if (simulate)
            {
                job.Report(100, JobMessages.SimulateOpened);
                return;
            }

            job.Report(15, JobMessages.Burning);
            // The using scope ends when the try block exits, so the file is closed before the
            // finally releases the COM objects.
            using var iso = File.OpenRead(isoPath);
            // Write pulls the whole image synchronously through ManagedIStream, so progress jumps
            // from 15 straight to 100 with no reports in between.
            writer.Write(new ManagedIStream(iso));
            job.Report(100, JobMessages.BurnFinished);
        }
        finally
        {
            Marshal.FinalReleaseComObject(writer);
            Marshal.FinalReleaseComObject(recorder);
        }
    }

    /// <summary>Erase the media on the recorder (quick erase).</summary>
    public void Erase(string recorderId, IJobContext job)
    {
        EnsureWindows();
        job = job.OrNull();
        dynamic recorder = CreateRecorder(recorderId);
        var eraseType = Type.GetTypeFromProgID("IMAPI2.MsftDiscFormat2Erase")
                        ?? throw new ImageFormatException("IMAPI2 erase is not available.");
        dynamic eraser = Activator.CreateInstance(eraseType) ?? throw new ImageFormatException("Failed to create IMAPI2 eraser.");
        try
        {
            eraser.Recorder = recorder;
            eraser.ClientName = "RendaZo";
            // False selects a quick erase instead of a full erase of the media.
            eraser.FullErase = false;
            job.Report(10, JobMessages.Erasing);
            eraser.EraseMedia();
            job.Report(100, JobMessages.DiscErased);
        }
        finally
        {
            Marshal.FinalReleaseComObject(eraser);
            Marshal.FinalReleaseComObject(recorder);
        }
    }

    /// <summary>Copy the optical disc data track to <paramref name="outputPath"/> as a ISO file.</summary>
    public void CopyDiscToIso(string recorderId, string outputPath, IJobContext job)
    {
        EnsureWindows();
        job = job.OrNull();

        dynamic recorder = CreateRecorder(recorderId);
        var readerType = Type.GetTypeFromProgID("IMAPI2.MsftDiscFormat2Data")
                         ?? throw new ImageFormatException("IMAPI2 data format is not available.");
        dynamic reader = Activator.CreateInstance(readerType) ?? throw new ImageFormatException("Failed to create IMAPI2 reader.");
        try
        {
            reader.Recorder = recorder;
            reader.ClientName = "RendaZo";
            job.Report(10, JobMessages.ReadingDisc);
            // The dynamic property is compared with true explicitly so that the condition is a
            // plain bool test.
            if (reader.MediaHeuristicallyBlank == true)
            {
                // The catch below passes this exception through, so the COM objects are released
                // here.
                Marshal.FinalReleaseComObject(reader);
                Marshal.FinalReleaseComObject(recorder);
                throw new ImageFormatException("The disc is blank.");
            }
            // Both COM objects are released before the raw copy, so no IMAPI2 object stays alive
            // during the long device read. A copy failure other than ImageFormatException still
            // reaches the catch below, whose second release attempts are each guarded by a try.
            Marshal.FinalReleaseComObject(reader);
            Marshal.FinalReleaseComObject(recorder);
            // The drive letter is resolved again here through a fresh recorder, after the IMAPI2
            // objects used for the blank check are gone.
            RawDeviceCopy(recorderId, outputPath, job);
        }
        catch (ImageFormatException)
        {
            // ImageFormatException passes through unchanged, keeping the blank-disc message and
            // the drive-letter mapping failure intact for the caller.
            throw;
        }
        catch (Exception ex)
        {
            try { Marshal.FinalReleaseComObject(reader); } catch { }
            try { Marshal.FinalReleaseComObject(recorder); } catch { }
            // Any other failure, such as an I/O error during the raw read, reaches the caller as
            // ImageFormatException with the original as inner exception.
            throw new ImageFormatException("Disc copy failed.", ex);
        }
    }

    private static void RawDeviceCopy(string recorderId, string outputPath, IJobContext job)
    {
        var letter = DriveLetterFromId(recorderId);
        // The path \\.\ plus a letter such as "E:" opens the whole volume as a raw device for
        // reading. ReadWrite sharing allows other handles on the drive to stay open.
        using var device = new FileStream(@"\\.\" + letter, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The device length is handed over only when the stream can seek; otherwise null is passed
        // as the total.
        StreamCopy.CopyToFile(device, outputPath, device.CanSeek ? device.Length : null, job, "Copying disc");
    }

    private static object CreateRecorder(string id)
    {
        var recorderType = Type.GetTypeFromProgID("IMAPI2.MsftDiscRecorder2")
                           ?? throw new ImageFormatException("IMAPI2 recorder is not available.");
        dynamic recorder = Activator.CreateInstance(recorderType)
                           ?? throw new ImageFormatException("Failed to create IMAPI2 recorder.");
        // Binds the new recorder object to the drive whose unique ID was returned by ListDrives.
        recorder.InitializeDiscRecorder(id);
        return recorder;
    }

    private static string UniqueName(string id, int index)
    {
        // Split always yields at least one element, so the fallback to id is never taken. Example:
        // id "A#B#C" at index 0 gives "Drive 1 (C)", and an id without '#' is used whole.
        var last = id.Split('#').LastOrDefault() ?? id;
        return $"Drive {index + 1} ({last})";
    }

    /// <summary>Get the drive letter (e.g. "E:") for a recorder ID.</summary>
    public string GetVolumeLetter(string recorderId) => DriveLetterFromId(recorderId);

    private static string DriveLetterFromId(string id)
    {
        dynamic recorder = CreateRecorder(id);
        try
        {
            // A value that is not an array is treated as having no volume paths. The first
            // non-blank entry wins, so "E:\" becomes "E:".
            Array? paths = recorder.VolumePathNames as Array;
            if (paths != null)
            {
                foreach (var p in paths)
                {
                    var s = p?.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        return s.TrimEnd('\\');
                    }
                }
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(recorder);
        }

        // Fallback: match by optical drive type.
        var opticals = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.CDRom).Select(d => d.Name.TrimEnd('\\')).ToList();
        // The fallback ignores the ID and succeeds only when exactly one CD-ROM drive exists; with
        // none or several it throws.
        if (opticals.Count == 1)
        {
            return opticals[0];
        }

        throw new ImageFormatException($"Could not map recorder '{id}' to a unique drive letter.");
    }

    private static void EnsureWindows()
    {
        // Runs before any COM type lookup, so on other platforms callers get
        // PlatformNotSupportedException rather than an IMAPI2 error.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Optical burning uses IMAPI2 on Windows.");
        }
    }

    /// <summary>
    /// Adapts a .NET Stream to the COM IStream interface so that IMAPI2 can read the ISO directly
    /// from a managed file stream.
    /// </summary>
    private sealed class ManagedIStream : System.Runtime.InteropServices.ComTypes.IStream
    {
        private readonly Stream inner;

        public ManagedIStream(Stream inner) => this.inner = inner;

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // Read may return fewer bytes than cb; the actual count is written back only when the
            // caller supplied an output pointer.
            var n = inner.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, n);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            inner.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
            {
                // Reports cb as written, because Stream.Write either writes every byte or throws.
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // The cast works because the COM seek origins 0, 1 and 2 match SeekOrigin Begin,
            // Current and End.
            var pos = inner.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, pos);
            }
        }

        public void SetSize(long libNewSize) => inner.SetLength(libNewSize);

        /// <summary>
        /// Members that are not supported throw NotSupportedException, which interop reports to the
        /// COM caller as a failure result.
        /// </summary>
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) =>
            throw new NotSupportedException();

        public void Commit(int grfCommitFlags) => inner.Flush();

        public void Revert() => throw new NotSupportedException();

        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();

        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            // Size is reported as 0 for a stream that cannot seek; the FileStream from
            // File.OpenRead can seek, so burning sees the real image size.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG
            {
                type = 2, // STGTY_STREAM
                cbSize = inner.CanSeek ? inner.Length : 0,
                grfMode = 0, // STGM_READ
                pwcsName = "image.iso"
            };
        }

        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) => throw new NotSupportedException();
    }
}
