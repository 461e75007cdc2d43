namespace LorraLia.Controls.Services.Regions;

/// <summary>
/// The corner of its anchor region that an overlay's position is measured from.
/// </summary>
public enum RegionAnchorType
{
    None,
    TopLeft,
    LeftTop
}
