// Stand-in for the maker's PoeShared library (not served by any registry): a region of a window,
// kept as it was set (no scaling here).
using System.Drawing;

namespace PoeShared.Modularity;

public sealed class ThumbnailRegion
{
    private Rectangle region;

    public void Reset()
    {
        region = Rectangle.Empty;
    }

    public void Reset(Rectangle value)
    {
        region = value;
    }

    /// <summary>The region as set; empty when it was reset.</summary>
    public Rectangle GetScaledDownRegion()
    {
        return region;
    }
}
