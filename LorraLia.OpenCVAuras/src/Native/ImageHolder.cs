/*
 * Binds the reference-counted holder to 8-bit BGR images and gives RentOrThrow an IImageHolder
 * result, returning this same instance after renting.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using PoeShared.Scaffolding;
using System.Drawing;

namespace LorraLia.OpenCVAuras.Native
{
    internal sealed class ImageHolder : GenericImageHolder<Bgr, byte>, IImageHolder
    {
        public ImageHolder(Image<Bgr, byte> img) : base(img)
        {
        }

        IImageHolder IImageHolder.RentOrThrow()
        {
            RentOrThrow();
            return this;
        }
    }
}
