/*
 * Turns a path into a frozen WPF image of the shell's large icon for it. GetIcon first asks
 * SHGetFileInfo about the real path when it exists on disk. If that yields no icon, or the path is
 * gone, it asks again for the generic folder or file icon, chosen by the item type. If that fails
 * too, it returns the shared transparent EmptyIcon. LoadShellIcon owns every icon handle the shell
 * returns: it copies the icon into a BitmapSource, then destroys the handle in a finally block.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenster.Models;

namespace Fenster.Infrastructure;

/// <summary>
/// Asks the Windows shell for an item's icon, as Explorer shows it.
/// </summary>
public sealed class WindowsFileIconService : IFileIconService
{
    private const uint ShgfiIcon = 0x000000100;
    /// <summary>
    /// Zero, so OR-ing it into the flags changes nothing; it only names the default large size.
    /// </summary>
    private const uint ShgfiLargeIcon = 0x000000000;
    private const uint ShgfiUseFileAttributes = 0x000000010;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeNormal = 0x00000080;

    /// <summary>
    /// A transparent pixel, for the rare case where the shell gives no icon at all.
    /// </summary>
    private static readonly ImageSource EmptyIcon = CreateEmptyIcon();

    public ImageSource GetIcon(string fullPath, FensterItemType itemType)
    {
        // A path that exists but gets no icon from the shell also falls through to the generic
        // icon.
        if (File.Exists(fullPath) || Directory.Exists(fullPath))
        {
            ImageSource? shellIcon = LoadShellIcon(fullPath, 0, ShgfiIcon | ShgfiLargeIcon);
            if (shellIcon is not null)
            {
                return shellIcon;
            }
        }

        // With SHGFI_USEFILEATTRIBUTES the shell does not touch the disk and answers from the
        // attributes alone: the generic folder or file icon.
        bool isFolder = itemType == FensterItemType.Folder;
        return LoadShellIcon(
            isFolder ? "folder" : "file",
            isFolder ? FileAttributeDirectory : FileAttributeNormal,
            ShgfiIcon | ShgfiLargeIcon | ShgfiUseFileAttributes) ?? EmptyIcon;
    }

    private static ImageSource? LoadShellIcon(string path, uint fileAttributes, uint flags)
    {
        var fileInfo = new ShFileInfo();
        // The size argument tells the shell how large the struct is, so ShFileInfo must keep its
        // field order and fixed string lengths.
        IntPtr result = SHGetFileInfo(path, fileAttributes, ref fileInfo, (uint)Marshal.SizeOf<ShFileInfo>(), flags);
        if (result == IntPtr.Zero || fileInfo.IconHandle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(
                fileInfo.IconHandle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Frozen so that bindings on any thread may read it.
            icon.Freeze();
            return icon;
        }
        finally
        {
            // The handle is native, so each lookup would leak one icon handle without this call.
            DestroyIcon(fileInfo.IconHandle);
        }
    }

    private static ImageSource CreateEmptyIcon()
    {
        // Pbgra32 takes four bytes per pixel, so a 1×1 image has a stride of 4. The zeroed buffer
        // gives alpha 0, which makes the pixel transparent.
        BitmapSource pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Pbgra32, null, new byte[4], 4);
        pixel.Freeze();
        return pixel;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref ShFileInfo psfi,
        uint cbFileInfo,
        uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr IconHandle;
        public int IconIndex;
        public uint Attributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }
}
