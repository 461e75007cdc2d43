using System;
using System.Drawing;
using LorraLia.Controls.Models;
using LorraLia.Shared.ViewModels;
using Color = System.Windows.Media.Color;

namespace LorraLia.UI.Overlay.ViewModels;

/// <summary>
/// The saved look and position of an overlay window.
/// </summary>
public interface IOverlayCoreProperties : IAuraCoreProperties
{
    [Obsolete("This property is now embedded in OverlayPosition and will be removed in the future")]
    Rectangle OverlayBounds { get; set; }

    ComplexPositionProperties OverlayPosition { get; set; }

    double BorderThickness { get; set; }

    Color BorderColor { get; set; }

    Color BackgroundColor { get; set; }

    bool IsClickThrough { get; set; }

    double ThumbnailOpacity { get; set; }

    bool MaintainAspectRatio { get; set; }
}
