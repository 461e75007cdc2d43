using Emgu.CV;
using Emgu.CV.Structure;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Native;

/// <summary>
/// Owns the template and its mask, which must be of the template's size. TransparentImage is the
/// template as it was given: its transparency is the mask.
/// </summary>
internal sealed class TransparentImageHolder : DisposableReactiveObject, ITransparentImageHolder
{
    private readonly Image<Bgr, byte> mask;

    public TransparentImageHolder(Image<Bgr, byte> image, Image<Bgr, byte> mask)
    {
        ImageHolder = new ImageHolder(image).AddTo(Anchors);
        this.mask = mask.AddTo(Anchors);
    }

    public IImageHolder ImageHolder { get; }

    public Image<Bgr, byte> Image => ImageHolder.Image.Clone();

    public Image<Bgr, byte> TransparentImage => ImageHolder.Image.Clone();

    public Image<Bgr, byte> Mask => mask.Clone();
}
