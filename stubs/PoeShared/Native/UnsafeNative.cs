// Stand-in for the maker's PoeShared library (not served by any registry): Windows calls for the
// foreground window, a window's visibility and the z-order of windows (a device: they run only on
// Windows).
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PoeShared.Native;

public static class UnsafeNative
{
    private const uint GwHwndNext = 2;

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    public static extern bool WindowIsVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetTopWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint command);

    /// <summary>
    /// The handle among the given ones that stands highest in the z-order, IntPtr.Zero if none.
    /// </summary>
    public static IntPtr GetTopmostHwnd(IntPtr[] handles)
    {
        for (var hwnd = GetTopWindow(IntPtr.Zero); hwnd != IntPtr.Zero; hwnd = GetWindow(hwnd, GwHwndNext))
        {
            if (handles.Contains(hwnd))
            {
                return hwnd;
            }
        }

        return IntPtr.Zero;
    }
}
