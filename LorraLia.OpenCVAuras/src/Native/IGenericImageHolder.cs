/*
 * Declares the reference-counted image holder contract, generic over colour and depth: TryRent
 * adds a rent, RentOrThrow throws instead of returning false, and each rent is given back by one
 * Dispose.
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
    internal interface IGenericImageHolder<TColor, TDepth> : IDisposableReactiveObject
        where TColor: struct, IColor
        where TDepth: new()
    {
        Image<TColor, TDepth> Image { get; }

        int RefCount { get; }

        bool TryRent();

        IGenericImageHolder<TColor, TDepth> RentOrThrow();
    }
}
