/*
 * Fetches the Windows shell icon for a path through SHGetFileInfo and converts it into a frozen
 * WPF image. Because file attributes are passed instead of touching the file, the path does not
 * need to exist. ForPath returns null when the shell gives no icon, and it always releases the
 * native icon handle it receives.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RendaZo.App;

internal static class ShellIcons
{
    public static ImageSource? ForPath(string path,bool large)
    {
        // Passing 0x10 makes the shell use the extension and the given attributes (0) rather than
        // reading the file. 0x100 requests an icon handle, and 0 or 1 picks the large or small
        // size.
        uint flags=ShgUseFileAttributes|ShgIcon|(large?ShgLargeIcon:ShgSmallIcon);
        var info=new ShFileInfo();
        var result=SHGetFileInfo(path,0,out info,(uint)Marshal.SizeOf<ShFileInfo>(),(int)flags);
        if(result==IntPtr.Zero || info.hIcon==IntPtr.Zero) return null;
        try
        {
            // The icon is copied into a managed bitmap and frozen, so the handle can be destroyed
            // right after and the image used from other threads.
            var image=Imaging.CreateBitmapSourceFromHIcon(info.hIcon,System.Windows.Int32Rect.Empty,BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally { DestroyIcon(info.hIcon); }
    }

    const uint ShgUseFileAttributes=0x10,ShgIcon=0x100,ShgSmallIcon=1,ShgLargeIcon=0;

    /// <summary>
    /// Mirrors the Unicode SHFILEINFO layout; 260 and 80 are the fixed character lengths of its
    /// name fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=80)] public string szTypeName;
    }

    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string path,uint attributes,out ShFileInfo info,uint size,int flags);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);
}
