// Stand-in for PInvoke.Gdi32 (not served by any registry): the gdi32.dll function that LorraLia.OpenCVAuras's
// window capture calls. Windows only.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static class Gdi32
    {
        /// <summary>Copies a block of pixels between device contexts; dwRop is a raster operation code.</summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);
    }
}
