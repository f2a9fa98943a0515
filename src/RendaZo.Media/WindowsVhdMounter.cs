/*
 * Attaches a virtual disk file read-only through the Windows virtdisk API and later detaches it.
 * Each public method resolves the path, picks a device type from the file extension, and opens a
 * handle with the access right its operation needs. It then calls the native operation and closes
 * the handle in a finally block. Any nonzero native result becomes an ImageFormatException
 * carrying that code. No handle is kept between calls, so Detach reopens the file by path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using RendaZo.Core;

namespace RendaZo.Media;

public sealed class WindowsVhdMounter
{
    private static readonly Guid VirtualStorageTypeVendorMicrosoft = new("EC984AEC-A0F9-47e9-901F-71415A66345B");

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(ref VirtualStorageType virtualStorageType, string path, VirtualDiskAccessMask access, OpenVirtualDiskFlag flags, ref OpenVirtualDiskParameters parameters, out IntPtr handle);

    [DllImport("virtdisk.dll")]
    private static extern int AttachVirtualDisk(IntPtr handle, IntPtr securityDescriptor, AttachVirtualDiskFlag flags, int providerSpecificFlags, ref AttachVirtualDiskParameters parameters, IntPtr overlapped);

    [DllImport("virtdisk.dll")]
    private static extern int DetachVirtualDisk(IntPtr handle, DetachVirtualDiskFlag flags, int providerSpecificFlags);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public void Attach(string vhdPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("VHD attach uses virtdisk.dll.");
        }

        var fullPath = Path.GetFullPath(vhdPath);
        var openParams = new OpenVirtualDiskParameters { Version = 1 };
        // The device type depends only on the extension. "disk.VHDX" matches case-insensitively
        // and gets 3, while "disk.vhd" or any other name gets 2.
        var storageType = new VirtualStorageType
        {
            DeviceId = fullPath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ? 3 : 2,
            VendorId = VirtualStorageTypeVendorMicrosoft
        };

        // The handle is opened with the read-only attach right, and the finally block below closes
        // it whether attaching succeeds or throws.
        int result = OpenVirtualDisk(ref storageType, fullPath, VirtualDiskAccessMask.AttachReadOnly, OpenVirtualDiskFlag.None, ref openParams, out IntPtr handle);
        if (result != 0)
        {
            throw new ImageFormatException($"OpenVirtualDisk failed ({result}).");
        }

        try
        {
            var attachParams = new AttachVirtualDiskParameters { Version = 1 };
            // PermanentLifetime keeps the disk attached after the handle is closed in the finally
            // block.
            result = AttachVirtualDisk(handle, IntPtr.Zero, AttachVirtualDiskFlag.ReadOnly | AttachVirtualDiskFlag.PermanentLifetime, 0, ref attachParams, IntPtr.Zero);
            if (result != 0)
            {
                throw new ImageFormatException($"AttachVirtualDisk failed ({result}).");
            }
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    public void Detach(string vhdPath)
    {
        // A relative path is expanded against the current directory, so it must resolve to the
        // same file that Attach was given.
        var fullPath = Path.GetFullPath(vhdPath);
        var openParams = new OpenVirtualDiskParameters { Version = 1 };
        var storageType = new VirtualStorageType
        {
            DeviceId = fullPath.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase) ? 3 : 2,
            VendorId = VirtualStorageTypeVendorMicrosoft
        };

        int result = OpenVirtualDisk(ref storageType, fullPath, VirtualDiskAccessMask.Detach, OpenVirtualDiskFlag.None, ref openParams, out IntPtr handle);
        if (result != 0)
        {
            throw new ImageFormatException($"OpenVirtualDisk failed ({result}).");
        }

        try
        {
            result = DetachVirtualDisk(handle, DetachVirtualDiskFlag.None, 0);
            if (result != 0)
            {
                throw new ImageFormatException($"DetachVirtualDisk failed ({result}).");
            }
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private enum AttachVirtualDiskFlag
    {
        ReadOnly = 1,
        NoDriveLetter = 2,
        PermanentLifetime = 4
    }

    /// <summary>
    /// Callers set Version to 1 and leave Reserved at zero.
    /// </summary>
    private struct AttachVirtualDiskParameters
    {
        public int Version;
        public int Reserved;
    }

    private enum DetachVirtualDiskFlag
    {
        None = 0
    }

    private enum OpenVirtualDiskFlag
    {
        None = 0
    }

    private struct OpenVirtualDiskParameters
    {
        public int Version;
        public int RWDepth;
    }

    /// <summary>
    /// These values go unchanged to OpenVirtualDisk as the requested access.
    /// </summary>
    private enum VirtualDiskAccessMask
    {
        AttachReadOnly = 0x10000,
        Detach = 0x40000
    }

    /// <summary>
    /// The field order must match the native structure passed by ref, which a struct's default
    /// sequential layout preserves.
    /// </summary>
    private struct VirtualStorageType
    {
        public int DeviceId;
        public Guid VendorId;
    }
}
