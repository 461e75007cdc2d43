using System.Drawing;
using LorraLia.Controls.Services.Regions;
using PoeShared.Scaffolding;

namespace LorraLia.OnTopReplica;

/// <summary>
/// The product's own code (no file of the first commit holds it): how an offset is laid on the
/// source region. Anchored to the top-left corner (TopLeft, LeftTop), the offset's location is
/// measured from the corner and its size, when set, is the overlay's size (else the source's);
/// with no anchor (None), the offset moves and grows the source region.
/// </summary>
public sealed class AnchorRegionAdapter : DisposableReactiveObject
{
    private RegionAnchorType anchorType;

    public RegionAnchorType AnchorType
    {
        get => anchorType;
        set => RaiseAndSetIfChanged(ref anchorType, value);
    }

    public static Rectangle Apply(RegionAnchorType anchorType, Rectangle source, Rectangle offset)
    {
        if (anchorType == RegionAnchorType.None)
        {
            return new Rectangle(source.X + offset.X, source.Y + offset.Y, source.Width + offset.Width, source.Height + offset.Height);
        }

        var size = offset.Width > 0 && offset.Height > 0 ? offset.Size : source.Size;
        return new Rectangle(new Point(source.X + offset.X, source.Y + offset.Y), size);
    }
}
