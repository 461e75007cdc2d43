using System.Drawing;
using System.Windows.Input;
using LorraLia.Shared.ViewModels;
using Color = System.Windows.Media.Color;

namespace LorraLia.UI.Overlay.ViewModels;

/// <summary>
/// The product's own code (no file of the first commit holds it): the view model of an overlay
/// window, its look and where it stands on the screen.
/// </summary>
public interface IEyeOverlayViewModel : IAuraCoreViewModel
{
    bool IsClickThrough { get; set; }

    double ThumbnailOpacity { get; set; }

    bool MaintainAspectRatio { get; set; }

    Color BorderColor { get; set; }

    Color BackgroundColor { get; set; }

    double BorderThickness { get; set; }

    bool IsLocked { get; }

    ICommand LockWindowCommand { get; }

    ICommand UnlockWindowCommand { get; }

    Rectangle Bounds { get; set; }
}

/// <summary>
/// A text overlay.
/// </summary>
public interface ITextOverlayViewModel : IEyeOverlayViewModel
{
    string Content { get; set; }

    Color FontColor { get; set; }

    double FontSize { get; set; }
}

/// <summary>
/// An image overlay; ImageData is the picture file's bytes.
/// </summary>
public interface IImageOverlayViewModel : IEyeOverlayViewModel
{
    byte[] ImageData { get; set; }
}

/// <summary>
/// A window replica: a region of another window drawn in the overlay.
/// </summary>
public interface IReplicaOverlayViewModel : IEyeOverlayViewModel
{
    PoeShared.Native.IWindowHandle AttachedWindow { get; set; }

    Rectangle SourceRegion { get; set; }
}

/// <summary>
/// A core whose overlay shows while its aura is active; the aura sets IsActive.
/// </summary>
internal interface IOverlayAuraCore
{
    bool IsActive { get; set; }
}
