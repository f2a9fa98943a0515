/*
 * Finds physical disks by trying to open \\.\PhysicalDrive0 through PhysicalDrive23 for reading.
 */
using RendaZo.Core;

namespace RendaZo.Media;

public sealed record PhysicalDiskInfo(string Path, string Name, long Size);

public static class PhysicalDisks
{
    public static IReadOnlyList<PhysicalDiskInfo> List()
    {
        var disks = new List<PhysicalDiskInfo>();
        for (var index = 0; index < 24; index++)
        {
            var path = $@"\\.\PhysicalDrive{index}";
            try
            {
                // A drive that fails to open with IOException counts as absent and is skipped; one
                // that is denied access is still listed, with size 0 and "(access denied)" in its
                // name.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long size = 0;
                // Size stays 0 when the length cannot be read.
                try { size = stream.Length; }
                catch (IOException) { }
                disks.Add(new PhysicalDiskInfo(path, $"PhysicalDrive{index}", size));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                disks.Add(new PhysicalDiskInfo(path, $"PhysicalDrive{index} (access denied)", 0));
            }
        }
        return disks;
    }
}
