/*
 * Shared editor for image search triggers that keeps two previews, the template image and its
 * mask, in step with the trigger's ImageFile.
 */
using System;
using System.Windows;
using Emgu.CV;
using LorraLia.Controls.Services;
using LorraLia.OpenCVAuras.Services;
using PoeShared.Scaffolding;
using ReactiveUI;
using System.Windows.Media.Imaging;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.OpenCVAuras.Native;
using LorraLia.Shared;
using LorraLia.OpenCVAuras.Scaffolding;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{ 
    internal abstract class ImageSearchTriggerEditorBase<TAuraProperties> 
        : WindowCaptureTriggerEditorBase<ImageSearchTriggerBase<TAuraProperties>, TAuraProperties>
        where TAuraProperties : ImageSearchTriggerProperties, new()
    {
        protected ImageSearchTriggerEditorBase(ICaptureController captureController, IRegionSelectorService regionSelector) : base(captureController, regionSelector)
        {
            // Both previews are rebuilt whenever ImageFile changes. A null ImageFile gives null
            // previews, because ToPreview passes a null image through as null.
            this.WhenAnyValue(x => x.Source.ImageFile)
                .Subscribe(x =>
                {
                    ImageFilePreview = ToPreview(x?.Image);
                    ImageFileMaskPreview = ToPreview(x?.Mask);
                })
                .AddTo(Anchors);
        }

        public BitmapSource ImageFilePreview { get; private set; }
        
        public BitmapSource ImageFileMaskPreview { get; private set; }

        private BitmapSource ToPreview(Image<Bgr, byte> image)
        {
            // ToPreview disposes the image it is given once the bitmap has been made, so callers
            // pass an image they do not keep.
            using (image)
            {
                using var bitmap = image?.ToBitmap();
                return ToBitmapSourceSafe(bitmap);
            }
        }
    }
}
