using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace LorraLia.OpenCVAuras.Scaffolding
{
    internal static class BitmapConversionHelper
    {
        /// <summary>
        /// Goes through a BMP stream, read whole at once; the result is frozen, so any thread can
        /// show it.
        /// </summary>
        public static BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Bmp);
            stream.Position = 0;
            var result = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            result.Freeze();
            return result;
        }
    }
}
