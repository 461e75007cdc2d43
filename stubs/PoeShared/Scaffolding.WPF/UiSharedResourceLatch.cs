// Stand-in for the maker's PoeShared library (not served by any registry): the pause and busy
// latch of the UI, each a shared resource latch; IsPaused and IsBusy raise their changes.
using System;
using System.Reactive.Disposables;
using PoeShared.Services;
using ReactiveUI;

namespace PoeShared.Scaffolding.WPF;

public sealed class UiSharedResourceLatch : DisposableReactiveObject, IUiSharedResourceLatch
{
    private readonly SharedResourceLatch pause = new();
    private readonly SharedResourceLatch busy = new();

    public UiSharedResourceLatch()
    {
        pause.WhenAnyValue(x => x.IsBusy).Subscribe(_ => RaisePropertyChanged(nameof(IsPaused))).AddTo(Anchors);
        busy.WhenAnyValue(x => x.IsBusy).Subscribe(_ => RaisePropertyChanged(nameof(IsBusy))).AddTo(Anchors);
    }

    public bool IsPaused => pause.IsBusy;

    public bool IsBusy => busy.IsBusy;

    public IDisposable Pause() => pause.Rent();

    public IDisposable Busy() => busy.Rent();

    public IDisposable Latch() => new CompositeDisposable(pause.Rent(), busy.Rent());

    public IDisposable Rent() => busy.Rent();
}
