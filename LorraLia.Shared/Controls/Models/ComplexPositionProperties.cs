using System.Drawing;
using LorraLia.Controls.Services.Regions;
using LorraLia.Shared;

namespace LorraLia.Controls.Models;

/// <summary>
/// The saved position of an overlay: its bounds, the corner they are anchored to, an offset, and
/// the auras whose regions anchor it.
/// </summary>
public sealed record ComplexPositionProperties : AuraPropertiesBase
{
    public override int Version { get; set; } = 1;

    public Rectangle Bounds { get; set; }

    public RegionAnchorType AnchorType { get; set; }

    public Rectangle Offset { get; set; }

    public string[] AnchorAuraIds { get; set; }
}
