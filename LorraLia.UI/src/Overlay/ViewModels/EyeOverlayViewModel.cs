using System.Drawing;
using System.Windows.Input;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using Color = System.Windows.Media.Color;

namespace LorraLia.UI.Overlay.ViewModels;

/// <summary>
/// The product's own code (no file of the first commit holds it): base of the overlay view models;
/// each registers itself with the window controller it is made for.
/// </summary>
internal abstract class EyeOverlayViewModel : DisposableReactiveObject, IEyeOverlayViewModel
{
    private bool isClickThrough;
    private double thumbnailOpacity;
    private bool maintainAspectRatio;
    private Color borderColor;
    private Color backgroundColor;
    private double borderThickness;
    private bool isLocked = true;
    private Rectangle bounds;

    protected EyeOverlayViewModel(IOverlayWindowController overlayWindowController)
    {
        LockWindowCommand = CommandWrapper.Create(() => IsLocked = true);
        UnlockWindowCommand = CommandWrapper.Create(() => IsLocked = false);
        overlayWindowController.RegisterChild(this).AddTo(Anchors);
    }

    public bool IsClickThrough
    {
        get => isClickThrough;
        set => RaiseAndSetIfChanged(ref isClickThrough, value);
    }

    public double ThumbnailOpacity
    {
        get => thumbnailOpacity;
        set => RaiseAndSetIfChanged(ref thumbnailOpacity, value);
    }

    public bool MaintainAspectRatio
    {
        get => maintainAspectRatio;
        set => RaiseAndSetIfChanged(ref maintainAspectRatio, value);
    }

    public Color BorderColor
    {
        get => borderColor;
        set => RaiseAndSetIfChanged(ref borderColor, value);
    }

    public Color BackgroundColor
    {
        get => backgroundColor;
        set => RaiseAndSetIfChanged(ref backgroundColor, value);
    }

    public double BorderThickness
    {
        get => borderThickness;
        set => RaiseAndSetIfChanged(ref borderThickness, value);
    }

    public bool IsLocked
    {
        get => isLocked;
        private set => RaiseAndSetIfChanged(ref isLocked, value);
    }

    public ICommand LockWindowCommand { get; }

    public ICommand UnlockWindowCommand { get; }

    public Rectangle Bounds
    {
        get => bounds;
        set => RaiseAndSetIfChanged(ref bounds, value);
    }
}

internal sealed class TextOverlayViewModel : EyeOverlayViewModel, ITextOverlayViewModel
{
    private string content;
    private Color fontColor;
    private double fontSize;

    public TextOverlayViewModel(IOverlayWindowController overlayWindowController) : base(overlayWindowController)
    {
    }

    public string Content
    {
        get => content;
        set => RaiseAndSetIfChanged(ref content, value);
    }

    public Color FontColor
    {
        get => fontColor;
        set => RaiseAndSetIfChanged(ref fontColor, value);
    }

    public double FontSize
    {
        get => fontSize;
        set => RaiseAndSetIfChanged(ref fontSize, value);
    }
}

internal sealed class ImageOverlayViewModel : EyeOverlayViewModel, IImageOverlayViewModel
{
    private byte[] imageData;

    public ImageOverlayViewModel(IOverlayWindowController overlayWindowController) : base(overlayWindowController)
    {
    }

    public byte[] ImageData
    {
        get => imageData;
        set => RaiseAndSetIfChanged(ref imageData, value);
    }
}

internal sealed class ReplicaOverlayViewModel : EyeOverlayViewModel, IReplicaOverlayViewModel
{
    private PoeShared.Native.IWindowHandle attachedWindow;
    private Rectangle sourceRegion;

    public ReplicaOverlayViewModel(IOverlayWindowController overlayWindowController) : base(overlayWindowController)
    {
    }

    public PoeShared.Native.IWindowHandle AttachedWindow
    {
        get => attachedWindow;
        set => RaiseAndSetIfChanged(ref attachedWindow, value);
    }

    public Rectangle SourceRegion
    {
        get => sourceRegion;
        set => RaiseAndSetIfChanged(ref sourceRegion, value);
    }
}
