using RendaZo.Core;

namespace RendaZo.Media;

/// <summary>WIM servicing through the Windows dism.exe: image info, mount, unmount, drivers and packages.</summary>
public sealed class DismService
{
    /// <summary>DISM's description of every image in a WIM or ESD file.</summary>
    public string GetWimInfo(string wim) => ProcessRunner.Run("dism.exe", "/Get-WimInfo", "/WimFile:" + wim);

    /// <summary>DISM's list of the images mounted on this machine.</summary>
    public string GetMountedWimInfo() => ProcessRunner.Run("dism.exe", "/Get-MountedWimInfo");

    public void MountWim(string wim, int index, string folder, IJobContext? job)
    {
        var ctx = job.OrNull();
        ctx.Report(10, JobMessages.MountingWim);
        ProcessRunner.Run("dism.exe", "/Mount-Image", "/ImageFile:" + wim, "/Index:" + index, "/MountDir:" + folder);
        ctx.Report(100, JobMessages.WimMounted);
    }

    /// <summary>Unmounts the image in <paramref name="folder"/>, saving its changes when <paramref name="commit"/> is true and dropping them otherwise.</summary>
    public void UnmountWim(string folder, bool commit, IJobContext? job)
    {
        var ctx = job.OrNull();
        ctx.Report(10, commit ? JobMessages.SavingWim : JobMessages.DiscardingWim);
        ProcessRunner.Run("dism.exe", "/Unmount-Image", "/MountDir:" + folder, commit ? "/Commit" : "/Discard");
        ctx.Report(100, JobMessages.WimUnmounted);
    }

    public void AddDriver(string folder, string driver, IJobContext? job)
    {
        var ctx = job.OrNull();
        ctx.Report(10, JobMessages.AddingDriver);
        ProcessRunner.Run("dism.exe", "/Image:" + folder, "/Add-Driver", "/Driver:" + driver);
        ctx.Report(100, JobMessages.DriverAdded);
    }

    public void AddPackage(string folder, string package, IJobContext? job)
    {
        var ctx = job.OrNull();
        ctx.Report(10, JobMessages.AddingPackage);
        ProcessRunner.Run("dism.exe", "/Image:" + folder, "/Add-Package", "/PackagePath:" + package);
        ctx.Report(100, JobMessages.PackageAdded);
    }
}
