// Stand-in for Emgu.CV's Bitmap conversions (not served by any registry): Image <->
// System.Drawing.Bitmap. System.Drawing.Common works only on Windows.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    public partial class Image<TColor, TDepth>
    {
        /// <summary>
        /// A 24-bit bitmap of the ROI: channels 0, 1, 2 as blue, green, red (a 1-channel image as
        /// grey), rounded and saturated to 0..255.
        /// </summary>
        public Bitmap ToBitmap()
        {
            var view = View;
            var bitmap = new Bitmap(view.W, view.H, PixelFormat.Format24bppRgb);
            var bits = bitmap.LockBits(new Rectangle(0, 0, view.W, view.H), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[view.W * 3];
                for (var y = 0; y < view.H; y++)
                {
                    for (var x = 0; x < view.W; x++)
                    for (var c = 0; c < 3; c++)
                    {
                        row[x * 3 + c] = (byte)Math.Clamp(Math.Round(view[x, y, view.C == 1 ? 0 : c]), 0, 255);
                    }

                    Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(bits);
            }

            return bitmap;
        }
    }

    public static class BitmapExtension
    {
        /// <summary>Reads the bitmap as blue, green, red, alpha bytes and keeps the colour type's first channels.</summary>
        public static Image<TColor, TDepth> ToImage<TColor, TDepth>(this Bitmap bitmap)
            where TColor : struct, IColor
            where TDepth : new()
        {
            var image = new Image<TColor, TDepth>(bitmap.Size);
            var view = image.View;
            var bits = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[view.W * 4];
                for (var y = 0; y < view.H; y++)
                {
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
                    for (var x = 0; x < view.W; x++)
                    for (var c = 0; c < view.C; c++)
                    {
                        view.Set(x, y, c, row[x * 4 + c]);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(bits);
            }

            return image;
        }
    }
}
