/*
 * Builds a UDF image on Windows by copying the requested items into a temporary folder, passing
 * that folder to the IMAPI2 file system image COM object, and copying the resulting COM stream to
 * the output file. Progress runs from 5 to 45 while staging and from 60 to 100 while writing. Any
 * failure other than an ImageFormatException is wrapped in one. The COM object is released even on
 * error, and the temporary folder is deleted afterwards.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using RendaZo.Core;

namespace RendaZo.Formats.Iso;

/// <summary>Creates a native-OS UDF image through IMAPI2FS on Windows.</summary>
internal static class ImapiUdfWriter
{
    // FsiFileSystemISO9660 | FsiFileSystemJoliet | FsiFileSystemUDF.
    private const int FsiFileSystemISO9660 = 0x1;
    /// <summary>
    /// Bit flags that are OR-ed together into FileSystemsToCreate.
    /// </summary>
    private const int FsiFileSystemJoliet = 0x2;
    private const int FsiFileSystemUDF = 0x4;

    public static void Write(string outputPath, ImageCreateRequest request, IJobContext job)
    {
        if (!OperatingSystem.IsWindows())
            throw new ImageFormatException("UDF authoring uses IMAPI2 and is only available on Windows.");

        // Created before the try, so the finally below always has a folder to delete.
        var temp = Directory.CreateTempSubdirectory("rendazo-udf-");
        try
        {
            job.Report(5, JobMessages.StagingUdf);
            Stage(request, temp.FullName, job);

            var imageType = Type.GetTypeFromProgID("IMAPI2FS.MsftFileSystemImage")
                ?? throw new ImageFormatException("IMAPI2 file system image is not available on this machine.");
            // Late-bound through dynamic, so no interop assembly is needed and member names are
            // resolved at run time.
            dynamic image = Activator.CreateInstance(imageType)
                ?? throw new ImageFormatException("Failed to create IMAPI2 file system image.");
            try
            {
                // ISO 9660 and UDF are always written; Joliet is added on request, giving 0x7 when
                // UseJoliet is set.
                int systems = FsiFileSystemISO9660 | FsiFileSystemUDF;
                if (request.UseJoliet) systems |= FsiFileSystemJoliet;
                image.FileSystemsToCreate = systems;
                image.VolumeName = IsoWriter.SanitizeVolumeLabel(request.VolumeLabel);
                // Passing false keeps the temp folder's own name out of the image, so staged paths
                // start at the image root.
                image.Root.AddTree(temp.FullName, false);
                if (!string.IsNullOrWhiteSpace(request.BootImagePath))
                    AssignBootImage(image, request.BootImagePath);

                job.Report(60, JobMessages.BuildingUdf);
                dynamic result = image.CreateResultImage();
                IStream imageStream = (IStream)result.ImageStream;
                CopyResultStream(imageStream, outputPath, job);
                job.Report(100, JobMessages.UdfCreated);
            }
            finally
            {
                Marshal.FinalReleaseComObject(image);
            }
        }
        catch (ImageFormatException)
        {
            // Rethrown unchanged so its specific message is not buried under the generic wrapper
            // below.
            throw;
        }
        catch (Exception ex)
        {
            throw new ImageFormatException("Failed to create a UDF image with IMAPI2.", ex);
        }
        finally
        {
            // An IOException from cleanup is ignored so it does not replace the image's outcome;
            // other exceptions from Delete still surface.
            try { temp.Delete(true); } catch (IOException) { }
        }
    }

    /// <summary>Stages selected session files using their actual image paths.</summary>
    private static void Stage(ImageCreateRequest request, string root, IJobContext job)
    {
        var items = request.Items;
        // Clamped to 1 so an empty item list does not divide by zero; with 4 items, progress after
        // the second is 5 + 2 × 40 / 4 = 25.
        int total = Math.Max(1, items.Count);
        int done = 0;
        foreach (var item in items)
        {
            job.ThrowIfCancellationRequested();
            done++;
            // Backslashes become slashes and outer slashes are trimmed, so an empty result means
            // the staging root itself.
            var relativePath = item.ImagePath.Replace('\\', '/').Trim('/');
            if (item.Entry.IsDirectory)
            {
                Directory.CreateDirectory(string.IsNullOrEmpty(relativePath)
                    ? root
                    : SafePaths.CombineUnder(root, relativePath));
            }
            else
            {
                // A file cannot be written to the root path itself, so an empty path is rejected.
                if (string.IsNullOrEmpty(relativePath))
                    throw new ImageFormatException("Refusing an empty UDF staging path.");
                var dest = SafePaths.CombineUnder(root, relativePath);
                using var src = item.Entry.OpenRead();
                StreamCopy.CopyToFile(src, dest, item.Entry.Size, job, "Staging " + item.ImagePath);
            }
            job.Report(5.0 + (done * 40.0 / total), JobMessages.Staging(item.ImagePath), done, total);
        }
    }

    /// <summary>Assigns boot data to the IMAPI2 image. No-emulation boot is enough for many setup media.</summary>
    private static void AssignBootImage(dynamic fsi, string bootImagePath)
    {
        // IMAPI2 expects a COM stream; plain System.IO.Stream is not a valid COM stream object,
        // so the boot file is wrapped in an IStream adapter.
        var bootOptionsType = Type.GetTypeFromProgID("IMAPI2FS.BootOptions")
            ?? throw new ImageFormatException("IMAPI2 boot options are not available.");
        dynamic bootOptions = Activator.CreateInstance(bootOptionsType)
            ?? throw new ImageFormatException("Failed to create IMAPI2 boot options.");
        // IMAPI reads the boot stream later, in CreateResultImage, so the boot file is read into
        // memory rather than through a file stream that closes when this method returns.
        var stream = new MemoryStream(File.ReadAllBytes(bootImagePath));
        bootOptions.AssignBootImage(new ManagedIStream(stream));
        // 0 selects no-emulation boot, so the image is loaded as-is rather than as an emulated
        // floppy or hard disk.
        bootOptions.Emulation = 0; // no emulation
        fsi.BootImageOptions = bootOptions;
    }

    /// <summary>Copies IMAPI's result IStream into the requested output file.</summary>
    private static void CopyResultStream(IStream source, string outputPath, IJobContext job)
    {
        // GetDirectoryName returns null for a root path, in which case the current directory is
        // used.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".");
        // The stream's reported size is the total used to compute percentage progress.
        source.Stat(out var stat, 0);
        long total = stat.cbSize;
        byte[] buffer = new byte[64 * 1024];
        using var output = File.Create(outputPath);
        // IStream.Read reports the byte count through a pointer, so a native int is allocated once
        // for the whole loop and freed in the finally block.
        IntPtr read = Marshal.AllocHGlobal(sizeof(int));
        long copied = 0;
        try
        {
            while (true)
            {
                job.ThrowIfCancellationRequested();
                // Reset before each read so that a call which writes no count reads back as 0 and
                // ends the loop.
                Marshal.WriteInt32(read, 0);
                source.Read(buffer, buffer.Length, read);
                int n = Marshal.ReadInt32(read);
                if (n <= 0) break;
                output.Write(buffer, 0, n);
                copied += n;
                // Maps bytes copied onto the 60–100 range, so half of the total reports 80. No
                // progress is sent if the size is unknown (0).
                if (total > 0) job.Report(60 + (copied * 40.0 / total), JobMessages.WritingUdf, copied, total);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(read);
        }
    }

    /// <summary>Small .NET Stream-backed COM IStream adapter used only for IMAPI's input boot image.</summary>
    private sealed class ManagedIStream : IStream
    {
        private Stream _inner;
        public ManagedIStream(Stream inner) { _inner = inner; }
        /// <summary>
        /// Reports the actual number of bytes read, which may be fewer than cb at the end of the
        /// stream.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int n = _inner.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
        }
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _inner.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
        }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // The COM seek origins 0, 1 and 2 share values with SeekOrigin Begin, Current and End,
            // so a direct cast works.
            long p = _inner.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, p);
        }
        public void SetSize(long libNewSize) => _inner.SetLength(libNewSize);
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
        public void Commit(int grfCommitFlags) => _inner.Flush();
        public void Revert() => throw new NotSupportedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = 2; // STGTY_STREAM
            pstatstg.cbSize = _inner.Length;
            pstatstg.grfMode = 0;
        }
        public void Clone(out IStream ppstm) => throw new NotSupportedException();
    }
}
