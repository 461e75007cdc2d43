using System;
using System.Runtime.InteropServices;

namespace LorraLia.OpenCVAuras.Native
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using PInvoke;
    using Bitmap = System.Drawing.Bitmap;
    using Point = System.Drawing.Point;
    using Rectangle = System.Drawing.Rectangle;
    using Size = System.Drawing.Size;

    internal static class NativeMethods
    {
        [DllImport("gdi32.dll", EntryPoint = "GetCurrentObject", SetLastError = true)]
        public static extern IntPtr GetCurrentObject(IntPtr hdc, ushort objectType);

        public static Rectangle ToRectangle(this PInvoke.RECT rect)
        {
            return Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
        }

        public static Rectangle GetClientRect(IntPtr hwnd)
        {
            var result = User32.GetClientRect(hwnd);
            return result.ToRectangle();
        }

        public static Rectangle GetWindowRect(IntPtr hwnd)
        {
            var result = User32.GetWindowRect(hwnd);
            return result.ToRectangle();
        }

        public static Bitmap GetWindowImage(IntPtr hwnd)
        {
            // The bitmap is sized from the full window rectangle, borders included, and left
            // blank; the caller draws into it.
            var r = User32.GetWindowRect(hwnd);
            return new Bitmap(r.right - r.left, r.bottom - r.top);
        }
        
        public enum TernaryRasterOperations : uint
        {
            /// <summary>dest = source</summary>
            SRCCOPY = 0x00CC0020,
            /// <summary>dest = source OR dest</summary>
            SRCPAINT = 0x00EE0086,
            /// <summary>dest = source AND dest</summary>
            SRCAND = 0x008800C6,
            /// <summary>dest = source XOR dest</summary>
            SRCINVERT = 0x00660046,
            /// <summary>dest = source AND (NOT dest)</summary>
            SRCERASE = 0x00440328,
            /// <summary>dest = (NOT source)</summary>
            NOTSRCCOPY = 0x00330008,
            /// <summary>dest = (NOT src) AND (NOT dest)</summary>
            NOTSRCERASE = 0x001100A6,
            /// <summary>dest = (source AND pattern)</summary>
            MERGECOPY = 0x00C000CA,
            /// <summary>dest = (NOT source) OR dest</summary>
            MERGEPAINT = 0x00BB0226,
            /// <summary>dest = pattern</summary>
            PATCOPY = 0x00F00021,
            /// <summary>dest = DPSnoo</summary>
            PATPAINT = 0x00FB0A09,
            /// <summary>dest = pattern XOR dest</summary>
            PATINVERT = 0x005A0049,
            /// <summary>dest = (NOT dest)</summary>
            DSTINVERT = 0x00550009,
            /// <summary>dest = BLACK</summary>
            BLACKNESS = 0x00000042,
            /// <summary>dest = WHITE</summary>
            WHITENESS = 0x00FF0062,
            /// <summary>
            /// Capture window as seen on screen.  This includes layered windows 
            /// such as WPF windows with AllowsTransparency="true"
            /// </summary>
            CAPTUREBLT = 0x40000000
        }
    }
}
