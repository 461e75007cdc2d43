/*
 * Copies a region of a window with BitBlt from the window's device context into a new 32-bit ARGB
 * bitmap of the region's size, which the caller owns. The region is in window coordinates,
 * measured from the top-left corner of the whole window including its frame.
 */
using PoeShared.Native;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using PInvoke;

namespace LorraLia.OpenCVAuras.Native
{
    public sealed class CopyDeviceContextCaptureSource : IWindowCaptureSource
    {
        public string Name => "Fast";

        public Bitmap Capture(IntPtr hwnd, Rectangle region)
        {
            var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
            using var graph = Graphics.FromImage(bitmap);

            var wndDC = User32.GetWindowDC(hwnd);
            var gx = graph.GetHdc();
            var gt = Gdi32.BitBlt(gx,
                0,
                0,
                region.Width,
                region.Height,
                wndDC,
                region.X,
                region.Y,
                (uint)NativeMethods.TernaryRasterOperations.SRCCOPY);
            graph.ReleaseHdc(gx);
            User32.ReleaseDC(hwnd, wndDC);

            return bitmap;
        }
    }
}
