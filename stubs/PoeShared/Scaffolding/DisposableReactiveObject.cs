// Stand-in for the maker's PoeShared library (not served by any registry): a ReactiveUI object
// that owns the disposables added to its Anchors and disposes them with itself, and raises its
// property changes through ReactiveUI (so WhenAnyValue sees them).
using System;
using System.Reactive.Disposables;
using ReactiveUI;

namespace PoeShared.Scaffolding;

public abstract class DisposableReactiveObject : ReactiveObject, IDisposable
{
    public CompositeDisposable Anchors { get; } = new CompositeDisposable();

    protected void RaisePropertyChanged(string propertyName)
    {
        IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);
    }

    public virtual void Dispose()
    {
        Anchors.Dispose();
    }
}
