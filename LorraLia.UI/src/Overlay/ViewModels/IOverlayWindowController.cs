using System;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Overlay.ViewModels;

/// <summary>
/// The product's own code (no file of the first commit holds it): puts the windows of its overlays
/// on the screen while it is enabled.
/// </summary>
public interface IOverlayWindowController : IDisposableReactiveObject
{
    IWindowTracker WindowTracker { get; }

    bool IsEnabled { get; set; }

    IDisposable RegisterChild(IEyeOverlayViewModel overlay);
}
