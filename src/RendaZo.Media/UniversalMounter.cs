/*
 * Mounts disk images and tracks them in MountSessionStore so they can be dismounted later by path
 * or letter. Mount resolves the full path, checks the slot limit and picks a letter. It then
 * tries, in order, VHD attach for .vhd/.vhdx, an external virtual drive, and the Windows ISO
 * mounter; non-ISO files are first converted into a cached ISO through MountCache. Each successful
 * mount is recorded with a backend name, and TryDismount later uses that name to choose how to
 * undo it.
 */
using RendaZo.Core;
using RendaZo.Mount.Windows;
using System.Text.Json;

namespace RendaZo.Media;

public sealed class UniversalMounter
{
    private readonly WindowsIsoMounter _iso = new();
    private readonly WindowsVhdMounter _vhd = new();
    public int MaxSlots { get; set; } = 4;
    public string? PreferredLetter { get; set; }
    public IReadOnlyList<MountRecord> Sessions => MountSessionStore.List();

    public MountResult Mount(string path, string? preferredLetter, Action<string, string, IJobContext?> convertToIso, IJobContext? job = null)
    {
        var full = Path.GetFullPath(path);
        // The slot check runs only when the path has no recorded session yet, so remounting an
        // already recorded image does not count against MaxSlots.
        if (MountSessionStore.Find(full) is null)
            DriveLetterAllocator.EnsureSlot(MaxSlots, Sessions.Count);
        var letter = DriveLetterAllocator.Allocate(preferredLetter ?? PreferredLetter, OccupiedLetters());
        var extension = Path.GetExtension(full);
        if (extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase) || extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase))
        {
            _vhd.Attach(full);
            var vhdResult = new MountResult { ImagePath = full, SourcePath = full, Backend = "vhd" };
            MountSessionStore.Add(new MountRecord { Source = full, MountedPath = full, Backend = "vhd" });
            return vhdResult;
        }
        // If the external drive reports success, its result is recorded as is and the Windows ISO
        // mounter is not used.
        if (ExternalVirtualDrive.TryMount(full, letter, out var external))
        {
            MountSessionStore.Add(new MountRecord { Source = full, MountedPath = external.ImagePath, DriveLetter = external.DriveLetter, Backend = external.Backend });
            return external;
        }
        string mountTarget;
        string backend;
        if (extension.Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            mountTarget = full;
            backend = "windows";
        }
        else
        {
            job.OrNull().Report(10, JobMessages.ConvertForMount);
            // Anything that is not .iso is mounted from a cached ISO; MountCache reuses an
            // existing non-empty cache file for the same path, size and write time.
            mountTarget = MountCache.EnsureIso(full, convertToIso, job);
            backend = "windows-cache";
        }
        var result = _iso.Mount(mountTarget, letter);
        var userResult = new MountResult { ImagePath = result.ImagePath, DriveLetter = result.DriveLetter, SourcePath = full, Backend = backend };
        // The record keeps the user's path as Source and the mounted file (the cache ISO for
        // converted images) as MountedPath, so Find and Remove work with either.
        MountSessionStore.Add(new MountRecord { Source = full, MountedPath = result.ImagePath, DriveLetter = result.DriveLetter, Backend = backend });
        return userResult;
    }

    public void Dismount(string pathOrLetter)
    {
        // "all" dismounts each recorded session, removing only the records whose dismount
        // succeeded, then asks the ISO mounter to dismount everything.
        if (pathOrLetter.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var session in MountSessionStore.List()) if (TryDismount(session)) MountSessionStore.Remove(session.Source);
            _iso.DismountAll();
            return;
        }
        var record = MountSessionStore.Find(pathOrLetter);
        if (record is not null)
        {
            // A failed dismount keeps the record and is reported to the caller.
            if (!TryDismount(record)) throw new ImageFormatException($"Could not dismount '{record.Source}'.");
            MountSessionStore.Remove(record.Source);
            return;
        }
        // With no matching record, the argument's extension decides: .vhd/.vhdx files are detached
        // by full path, and anything else goes to the ISO mounter as given.
        var extension = Path.GetExtension(pathOrLetter);
        if (extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase) || extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase))
            _vhd.Detach(Path.GetFullPath(pathOrLetter));
        else _iso.Dismount(pathOrLetter);
    }

    private bool TryDismount(MountRecord record)
    {
        try
        {
            // Exceptions from any backend become false. For the ISO mounter the recorded drive
            // letter is used, and the mounted path is used when no letter was recorded.
            if (record.Backend is "wincdemu" or "imdisk") return ExternalVirtualDrive.TryUnmount(record);
            else if (record.Backend == "vhd") _vhd.Detach(record.Source);
            else _iso.Dismount(string.IsNullOrEmpty(record.DriveLetter) ? record.MountedPath : record.DriveLetter);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static List<string> OccupiedLetters()
    {
        var used = new List<string>();
        try
        {
            // If enumerating drives throws IOException, only letters recorded in the store are
            // returned.
            foreach (var drive in DriveInfo.GetDrives()) used.Add(drive.Name);
        }
        catch (IOException)
        {
        }
        foreach (var item in MountSessionStore.List())
            if (!string.IsNullOrWhiteSpace(item.DriveLetter)) used.Add(item.DriveLetter!);
        return used;
    }
}
