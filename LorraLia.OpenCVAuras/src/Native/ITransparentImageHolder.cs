using System;
using Emgu.CV;
using Emgu.CV.Structure;

namespace LorraLia.OpenCVAuras.Native;

/// <summary>
/// The template of an image search with its mask (non-zero where the template counts). Image,
/// TransparentImage and Mask give a new copy on every read, which the reader disposes;
/// ImageHolder keeps the template itself.
/// </summary>
internal interface ITransparentImageHolder : IDisposable
{
    IImageHolder ImageHolder { get; }

    Image<Bgr, byte> Image { get; }

    Image<Bgr, byte> TransparentImage { get; }

    Image<Bgr, byte> Mask { get; }
}
