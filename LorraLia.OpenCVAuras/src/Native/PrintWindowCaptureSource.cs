/*
 * Asks the window to paint itself with PrintWindow into a new bitmap sized to its whole window
 * rectangle, which the caller owns.
 */
using PoeShared.Native;
using System;
using System.Drawing;
using PInvoke;

namespace LorraLia.OpenCVAuras.Native
{
    public sealed class PrintWindowCaptureSource : IWindowCaptureSource
    {
        public string Name => "Default";

        public Bitmap Capture(IntPtr hwnd, Rectangle region)
        {
            var img = NativeMethods.GetWindowImage(hwnd);
            // Marks the whole window for repainting before it is printed.
            User32.RedrawWindow(hwnd, IntPtr.Zero, IntPtr.Zero, RedrawWindowFlags.Invalidate);
            
            using var graph = Graphics.FromImage(img);
            var hdc = graph.GetHdc();

            User32.PrintWindow(hwnd, hdc, PrintWindowFlags.PW_RENDERFULLCONTENT);

            graph.ReleaseHdc();

            return img;
        }
    }
}
