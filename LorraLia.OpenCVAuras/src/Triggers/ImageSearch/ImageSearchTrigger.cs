/*
 * Adds loading and saving of the template to the shared image search logic. The template image and
 * its mask are stored together as one byte array, with a single size for both.
 */
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using LorraLia.Shared;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using JetBrains.Annotations;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Services;
using LorraLia.Shared.Services;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{
    [UsedImplicitly]
    internal class ImageSearchTrigger : ImageSearchTriggerBase<ImageSearchTriggerProperties>
    {
        public ImageSearchTrigger(
            IWindowSelectorService windowSelector,
            ICaptureSourceProvider captureSourceProvider,
            ICachingWindowCaptureSource windowCapture)
            : base(windowSelector, captureSourceProvider, windowCapture)
        {
        }

        protected override void VisitLoad(ImageSearchTriggerProperties source)
        {
            // Base loading runs first; the threshold is set afterwards from the same source.
            base.VisitLoad(source);
            if (source == null)
            {
                // Defaults for a new trigger: a match must score above 0.97 on the normalised
                // correlation scale.
                SimilarityThreshold = 0.97;
            }
            else
            {
                SimilarityThreshold = source.SimilarityThreshold;
                ImageFilePath = source.ImageFilePath;
                // ImageData is split at its midpoint: the first half becomes the template and the
                // second half the mask, each read as a Bgr byte image of ImageSize. For example, a
                // 4×2 template has 12 bytes a row, giving 24 bytes each and 48 in all. Null data
                // leaves no template.
                ImageFile = source.ImageData == null ? null : new TransparentImageHolder(
                    new Image<Bgr, byte>(source.ImageSize) { Bytes = source.ImageData[..(source.ImageData.Length / 2)] },
                    new Image<Bgr, byte>(source.ImageSize) { Bytes = source.ImageData[(source.ImageData.Length / 2)..] });
            }
        }

        protected override void VisitSave(ImageSearchTriggerProperties source)
        {
            base.VisitSave(source);
            source.SimilarityThreshold = SimilarityThreshold;
            source.ImageFilePath = ImageFilePath;
            // The template's pixels followed by its mask's, both of ImageSize.
            using var image = ImageFile?.Image;
            using var mask = ImageFile?.Mask;
            source.ImageSize = image?.Size ?? default;
            // VisitLoad splits this array at its midpoint, so the image and the mask must be the
            // same size. A missing template saves null data and a default size.
            source.ImageData = image?.Bytes.Concat(mask.Bytes).ToArray();
        }
    }
}
