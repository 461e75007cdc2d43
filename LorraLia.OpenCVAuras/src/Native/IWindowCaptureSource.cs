/*
 * Declares a named source that captures a region of a window as a bitmap.
 */
using System;
using System.Drawing;

namespace LorraLia.OpenCVAuras.Native;

internal interface IWindowCaptureSource
{
    string Name { get; }
    Bitmap Capture(IntPtr hWnd, Rectangle region);
}
