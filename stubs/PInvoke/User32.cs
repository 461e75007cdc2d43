// Stand-in for PInvoke.User32 (not served by any registry): the user32.dll functions, structures
// and flags that LorraLia.OpenCVAuras's window capture calls. Windows only.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PInvoke
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    [Flags]
    public enum RedrawWindowFlags : uint
    {
        Invalidate = 0x0001
    }

    [Flags]
    public enum PrintWindowFlags : uint
    {
        PW_RENDERFULLCONTENT = 0x0002
    }

    public static class User32
    {
        /// <summary>The window's rectangle in screen coordinates; throws Win32Exception on failure.</summary>
        public static RECT GetWindowRect(IntPtr hWnd)
        {
            return GetWindowRect(hWnd, out var rect) ? rect : throw new Win32Exception();
        }

        /// <summary>The window's client rectangle (top-left is 0, 0); throws Win32Exception on failure.</summary>
        public static RECT GetClientRect(IntPtr hWnd)
        {
            return GetClientRect(hWnd, out var rect) ? rect : throw new Win32Exception();
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, PrintWindowFlags nFlags);

        [DllImport("user32.dll")]
        public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, RedrawWindowFlags flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
    }
}
