/*
 * Wraps a GDI object handle so that releasing it calls DeleteObject in gdi32.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorraLia.OpenCVAuras.Native;

public class SafeGdiHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// Passing true makes this handle own the object. Zero and minus one count as invalid handles
    /// and are not released.
    /// </summary>
    public SafeGdiHandle() : base(true)
    {
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr hObject);

    protected override bool ReleaseHandle()
    {
        var result = DeleteObject(handle);
        return result;
    }
}
