/*
 * Wraps an Emgu image in a reference count. The creator holds the first reference, TryRent adds
 * one while the count is positive, and each Dispose removes one; the last Dispose frees the image.
 * Once the count reaches zero it cannot rise again, so a released holder is never revived.
 * SetNewImage swaps in a converted image and disposes the old one. The synchronized methods lock
 * on the instance.
 */
using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using System.Drawing;
using System.Runtime.CompilerServices;
using Emgu.CV.Util;
using PoeShared.Native;

namespace LorraLia.OpenCVAuras.Native
{
    internal abstract class GenericImageHolder<TColor, TDepth> : DisposableReactiveObject, IGenericImageHolder<TColor, TDepth>
        where TColor: struct, IColor
        where TDepth: struct
    {
        protected GenericImageHolder(Image<TColor, TDepth> image)
        {
            Image = image;
            RefCount = 1;
        }

        public Image<TColor, TDepth> Image { get; private set; }

        public int RefCount { get; private set; }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool TryRent()
        {
            if (RefCount <= 0)
            {
                return false;
            }

            RefCount++;
            return true;
        }

        public IGenericImageHolder<TColor, TDepth> RentOrThrow()
        {
            if (!TryRent())
            {
                // Callers that cannot go on without the image get an exception instead of false.
                throw new ObjectDisposedException(GetType().Name, "Image is already released");
            }

            return this;
        }

        /// <summary>
        /// The previous image is disposed; a reader that took Image before the call keeps a
        /// disposed image.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetNewImage(Mat image)
        {
            var previous = Image;
            Image = image.ToImage<TColor, TDepth>();
            previous?.Dispose();
        }

        public void SetNewImage(Image<TColor, TDepth> image)
        {
            using var copy = image.Mat;
            SetNewImage(copy);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void Dispose()
        {
            // Extra disposals after release return here without touching the count.
            if (RefCount <= 0)
            {
                return;
            }

            RefCount--;
            if (RefCount > 0)
            {
                return;
            }

            // Only the last reference frees the image and the base object.
            Image?.Dispose();
            base.Dispose();
        }
    }
}
