// Stand-in for the maker's PoeShared library (not served by any registry): a reactive object that
// owns disposables and is disposed with its owner.
using System;
using System.ComponentModel;
using System.Reactive.Disposables;

namespace PoeShared.Scaffolding;

public interface IDisposableReactiveObject : INotifyPropertyChanged, IDisposable
{
    CompositeDisposable Anchors { get; }

    void RaisePropertyChanged(string propertyName);
}
