// Stand-in for the maker's PoeShared library (not served by any registry): the latch, a count of
// undisposed handles; IsBusy raises its changes.
using System;
using System.Reactive.Disposables;
using System.Threading;
using PoeShared.Scaffolding;

namespace PoeShared.Services;

public sealed class SharedResourceLatch : DisposableReactiveObject, ISharedResourceLatch
{
    private int count;

    public bool IsBusy => count > 0;

    public IDisposable Rent()
    {
        Interlocked.Increment(ref count);
        RaisePropertyChanged(nameof(IsBusy));
        return Disposable.Create(() =>
        {
            Interlocked.Decrement(ref count);
            RaisePropertyChanged(nameof(IsBusy));
        });
    }
}
