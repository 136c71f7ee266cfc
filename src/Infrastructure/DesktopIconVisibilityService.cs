using System.Runtime.InteropServices;

namespace Fenster.Infrastructure;

/// <summary>
/// Shows or hides the shell's desktop icon list: the SysListView32 inside SHELLDLL_DefView, which
/// sits under Progman or, once the shell has moved it (for example for a slideshow wallpaper),
/// under one of the top-level WorkerW windows.
/// </summary>
public sealed class DesktopIconVisibilityService : IDesktopIconVisibilityService
{
    private const int SwHide = 0;
    private const int SwShow = 5;

    public bool TrySetDesktopIconsVisible(bool visible)
    {
        IntPtr iconListWindow = FindDesktopIconList();
        if (iconListWindow == IntPtr.Zero)
        {
            return false;
        }

        ShowWindow(iconListWindow, visible ? SwShow : SwHide);
        return true;
    }

    private static IntPtr FindDesktopIconList()
    {
        IntPtr defaultView = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);

        IntPtr workerWindow = IntPtr.Zero;
        while (defaultView == IntPtr.Zero
               && (workerWindow = FindWindowEx(IntPtr.Zero, workerWindow, "WorkerW", null)) != IntPtr.Zero)
        {
            defaultView = FindWindowEx(workerWindow, IntPtr.Zero, "SHELLDLL_DefView", null);
        }

        return defaultView == IntPtr.Zero
            ? IntPtr.Zero
            : FindWindowEx(defaultView, IntPtr.Zero, "SysListView32", null);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string? lpszClass, string? lpszWindow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
