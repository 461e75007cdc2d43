/*
 * Declares a disposable holder of an Emgu CV image, typed by colour and depth, that callers can
 * rent through TryRent or RentOrThrow.
 */
using System;
using System.Collections.Concurrent;
using Emgu.CV;
using Emgu.CV.Structure;

namespace LorraLia.OpenCVAuras.Native;

internal interface IGenericImageHolder<TColor, TDepth> : IDisposable
    where TColor : struct, IColor
    where TDepth : new()
{
    Image<TColor, TDepth> Image { get; }
    bool TryRent();
    IGenericImageHolder<TColor, TDepth> RentOrThrow();
}
