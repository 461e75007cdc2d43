using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using PoeShared.UI;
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
    }
}
