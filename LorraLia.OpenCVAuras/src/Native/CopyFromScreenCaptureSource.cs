/*
 * Copies what the screen shows over a window's client area, including any windows lying on top,
 * into a new ARGB bitmap; the region is relative to the client area.
 */
using PoeShared.Native;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using PInvoke;

namespace LorraLia.OpenCVAuras.Native
{
    public sealed class CopyFromScreenCaptureSource : IWindowCaptureSource
    {
        public string Name => "Safe";

        public Bitmap Capture(IntPtr hwnd, Rectangle region)
        {
            var clientOrigin = new POINT();
            User32.ClientToScreen(hwnd, ref clientOrigin);

            var fromScreen = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
            using var graph = Graphics.FromImage(fromScreen);
            // A client origin of (100, 50) and a region at (10, 20) read the screen from (110,
            // 70).
            graph.CopyFromScreen(new Point(clientOrigin.x + region.X, clientOrigin.y + region.Y), Point.Empty, region.Size);

            return fromScreen;
        }
    }
}
