using System.Drawing;
using System.Windows;
#if DEBUG
using System.Windows.Shapes;
#endif
using LorraLia.Shared.Services;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LorraLia.Controls.Services;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Native;
using Microsoft.Win32;
using PoeShared.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI.Hotkeys;
using WindowsClipboard = System.Windows.Clipboard;
using Rectangle = System.Drawing.Rectangle;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{
    internal sealed class ImageSearchTriggerEditor : ImageSearchTriggerEditorBase<ImageSearchTriggerProperties>
    {
        public ImageSearchTriggerEditor(ICaptureController captureController, IRegionSelectorService regionSelector) : base(captureController, regionSelector)
        {
            OpenImageFileSelectorCommand = CommandWrapper.Create(OpenImageFileSelector);
            ResetImageCommand = CommandWrapper.Create(() => Source.ImageFile = null);
            CopyPreviewCommand = CommandWrapper.Create(() => WindowsClipboard.SetImage(WindowImageSource));
            SaveImageToFile = CommandWrapper.Create(SaveImage);
        }

        public CommandWrapper OpenImageFileSelectorCommand { get; }

        public CommandWrapper CopyPreviewCommand { get; }

        public CommandWrapper ResetImageCommand { get; }

        public CommandWrapper SaveImageToFile { get; }
        
        public string LastOpenedFile { get; set; }

        /// <summary>
        /// The file's alpha channel becomes the mask, so its transparent pixels are left out of
        /// the search.
        /// </summary>
        private void OpenImageFileSelector()
        {
            var dialog = new OpenFileDialog { Filter = "Images|*.png;*.bmp;*.jpg;*.jpeg", FileName = LastOpenedFile };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            LastOpenedFile = dialog.FileName;
            using var bitmap = new Bitmap(dialog.FileName);
            using var blank = new Mat(bitmap.Height, bitmap.Width, DepthType.Cv8U, 3);
            var mask = blank.ToImage<Bgr, byte>();
            for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
            {
                var alpha = bitmap.GetPixel(x, y).A;
                mask.Draw(new Rectangle(x, y, 1, 1), new Bgr(alpha, alpha, alpha), -1);
            }

            Source.ImageFile = new TransparentImageHolder(bitmap.ToImage<Bgr, byte>(), mask);
            Source.ImageFilePath = dialog.FileName;
        }

        private void SaveImage()
        {
            var dialog = new SaveFileDialog { Filter = "PNG image|*.png", FileName = "image.png" };
            if (Source.ImageFile == null || dialog.ShowDialog() != true)
            {
                return;
            }

            using var image = Source.ImageFile.Image;
            using var bitmap = image.ToBitmap();
            bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}
