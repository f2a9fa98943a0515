using System.Security.Cryptography;
using System.Text;
using RendaZo.Core;

namespace RendaZo.Media;

public static class MountCache
{
    private static readonly object Gate = new();

    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RendaZo", "mount-cache");

    public static string IsoPathFor(string sourcePath)
    {
        var info = new FileInfo(sourcePath);
        // The key folds in full path, length and last-write time, so editing or replacing the
        // source yields a new cache file and the stale one is not reused.
        var key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        // Only the first 20 hex characters (80 bits) of the SHA-256 are kept, to shorten the file
        // name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..20];
        return Path.Combine(Root, hash + ".iso");
    }

    public static string EnsureIso(string sourcePath, Action<string, string, IJobContext?> convert, IJobContext? job)
    {
        // One lock serialises all conversions in the process, so two mounts of the same source
        // never write the same output at once.
        lock (Gate)
        {
            var output = IsoPathFor(sourcePath);
            // A zero-length file is treated as missing, so an empty output is rebuilt rather than
            // mounted.
            if (File.Exists(output) && new FileInfo(output).Length > 0)
            {
                job.OrNull().Report(40, JobMessages.ConvertForMount);
                return output;
            }
            Directory.CreateDirectory(Root);
            // A copy or conversion writes to <hash>.part.iso and is moved into place only on
            // success, so a failed or interrupted one never leaves a file that the check above
            // would accept. The part file still ends in .iso, so a rebuilding convert finds the
            // ISO writer for it.
            var part = Path.ChangeExtension(output, ".part.iso");
            if (IsoSignature.LooksLikeIso(sourcePath))
            {
                job.OrNull().Report(20, JobMessages.ConvertForMount);
                File.Copy(sourcePath, part, overwrite: true);
                File.Move(part, output, overwrite: true);
                return output;
            }
            if (File.Exists(part)) File.Delete(part);
            convert(sourcePath, part, job);
            File.Move(part, output, overwrite: true);
            return output;
        }
    }
}
