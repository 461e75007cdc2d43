using System;
using System.Drawing;
using System.Reactive.Linq;
using PoeShared.Native;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.OnTopReplica;

/// <summary>
/// The product's own code (no file of the first commit holds it): the region an overlay is
/// positioned from. Its bounds are relative to the attached window when RecalculateToAbsolute is
/// set (they are moved by the window's origin), else they are screen coordinates.
/// </summary>
public sealed class SourceRegionAdapter : DisposableReactiveObject
{
    private IWindowHandle attachedWindow;
    private bool recalculateToAbsolute;
    private Rectangle region;

    public SourceRegionAdapter(ReactiveRectangle source)
    {
        Observable.CombineLatest(
                source.WhenAnyValue(x => x.Bounds),
                this.WhenAnyValue(x => x.AttachedWindow),
                this.WhenAnyValue(x => x.RecalculateToAbsolute),
                (bounds, window, toAbsolute) => toAbsolute && window != null
                    ? bounds with { X = bounds.X + window.WindowBounds.X, Y = bounds.Y + window.WindowBounds.Y }
                    : bounds)
            .Subscribe(x => Region = x)
            .AddTo(Anchors);
    }

    public IWindowHandle AttachedWindow
    {
        get => attachedWindow;
        set => RaiseAndSetIfChanged(ref attachedWindow, value);
    }

    public bool RecalculateToAbsolute
    {
        get => recalculateToAbsolute;
        set => RaiseAndSetIfChanged(ref recalculateToAbsolute, value);
    }

    public Rectangle Region
    {
        get => region;
        private set => RaiseAndSetIfChanged(ref region, value);
    }
}
