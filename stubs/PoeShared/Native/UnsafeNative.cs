// Stand-in for the maker's PoeShared library (not served by any registry): the Windows call for
// the foreground window (a device: it runs only on Windows).
using System;
using System.Runtime.InteropServices;

namespace PoeShared.Native;

public static class UnsafeNative
{
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
}
