using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LorraLia.UI.Overlay.Views;
using PoeShared.Native;
using PoeShared.Scaffolding;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Overlay.ViewModels;

/// <summary>
/// The product's own code (no file of the first commit holds it): while enabled (its aura is
/// active), each registered overlay has a window on the screen; disabled or unregistered, the
/// window closes. The windows are the Windows desktop: they open only on Windows.
/// </summary>
internal sealed class OverlayWindowController : DisposableReactiveObject, IOverlayWindowController
{
    private readonly IScheduler uiScheduler;
    private bool isEnabled;

    public OverlayWindowController(IWindowTracker windowTracker, [Dependency("UiScheduler")] IScheduler uiScheduler)
    {
        WindowTracker = windowTracker.AddTo(Anchors);
        this.uiScheduler = uiScheduler;
    }

    public IWindowTracker WindowTracker { get; }

    public bool IsEnabled
    {
        get => isEnabled;
        set => RaiseAndSetIfChanged(ref isEnabled, value);
    }

    public IDisposable RegisterChild(IEyeOverlayViewModel overlay)
    {
        var window = new SerialDisposable();
        var subscription = this.WhenAnyValue(x => x.IsEnabled)
            .DistinctUntilChanged()
            .ObserveOn(uiScheduler)
            .Subscribe(enabled => window.Disposable = enabled ? OverlayWindow.Show(overlay) : null);
        return new CompositeDisposable(subscription, window);
    }
}
