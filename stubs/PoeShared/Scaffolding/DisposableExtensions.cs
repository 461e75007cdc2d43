// Stand-in for the maker's PoeShared library (not served by any registry): adds a disposable to
// an owner's anchors, so it is disposed with its owner.
using System;
using System.Reactive.Disposables;

namespace PoeShared.Scaffolding;

public static class DisposableExtensions
{
    public static T AddTo<T>(this T disposable, CompositeDisposable anchors) where T : IDisposable
    {
        anchors.Add(disposable);
        return disposable;
    }

    public static T RegisterDisposable<T>(this IDisposableReactiveObject owner, T disposable) where T : IDisposable
    {
        return disposable.AddTo(owner.Anchors);
    }
}
