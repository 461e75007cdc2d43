/*
 * Declares the Bgr byte image holder that the capture cache and the triggers pass around; it is
 * reference-counted, so each successful TryRent or RentOrThrow must be matched by one Dispose.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using System.Drawing;
using Emgu.CV.Util;
using PoeShared.Native;

namespace LorraLia.OpenCVAuras.Native
{
    internal interface IImageHolder : IDisposableReactiveObject
    {
        Image<Bgr, byte> Image { get; }

        int RefCount { get; }

        bool TryRent();

        IImageHolder RentOrThrow();

        /// <summary>Replaces the image with a copy of the given one.</summary>
        void SetNewImage(Mat image);

        void SetNewImage(Image<Bgr, byte> image);
    }
}
