/*
 * Converts between WPF and GDI+ bitmaps; ToBitmap goes through a BMP encoding in memory.
 */
namespace LorraLia.OpenCVAuras.Scaffolding
{
    using System.IO;
    using System.Windows.Media.Imaging;
    using System.Drawing;

    public static class BitmapSourceExtensions
    {
        public static Bitmap ToBitmap(this BitmapSource source)
        {
            Bitmap bmp;
            using (var outStream = new MemoryStream())
            {
                var enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(source));
                enc.Save(outStream);
                using var streamBitmap = new Bitmap(outStream);
                // A GDI+ bitmap read from a stream needs that stream for its whole lifetime, so
                // this copy lets the stream be disposed here.
                bmp = new Bitmap(streamBitmap);
            }
            return bmp;
        }

        public static BitmapSource ToBitmapSource(this Bitmap bitmap)
        {
            return BitmapConversionHelper.ToBitmapSource(bitmap);
        }
    }
}
