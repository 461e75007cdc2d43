// Stand-in for the maker's PoeShared library (not served by any registry): a ReactiveUI object
// that owns the disposables added to its Anchors and disposes them with itself, and raises its
// property changes through ReactiveUI (so WhenAnyValue sees them).
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace PoeShared.Scaffolding;

public abstract class DisposableReactiveObject : ReactiveObject, IDisposableReactiveObject
{
    public CompositeDisposable Anchors { get; } = new CompositeDisposable();

    public virtual void Dispose()
    {
        Anchors.Dispose();
    }

    public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
        IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);
    }

    protected TRet RaiseAndSetIfChanged<TRet>(ref TRet backingField, TRet newValue, [CallerMemberName] string propertyName = null)
    {
        return IReactiveObjectExtensions.RaiseAndSetIfChanged(this, ref backingField, newValue, propertyName);
    }

    protected TRet RaiseAndSet<TRet>(ref TRet backingField, TRet newValue, [CallerMemberName] string propertyName = null)
    {
        backingField = newValue;
        RaisePropertyChanged(propertyName);
        return newValue;
    }
}
