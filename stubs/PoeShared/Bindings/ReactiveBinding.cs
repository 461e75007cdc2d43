// Stand-in for the maker's PoeShared library (not served by any registry): a binding of a target
// object's property path to a source object's property path; while it lives, each value of the
// source is written to the target.
using System;
using System.Reactive.Linq;
using DynamicData;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace PoeShared.Bindings;

public interface IReactiveBinding : IDisposable
{
    string TargetPropertyPath { get; }

    PropertyPathWatcher SourceWatcher { get; }

    PropertyPathWatcher TargetWatcher { get; }
}

public interface IBindableReactiveObject
{
    IObservableCache<IReactiveBinding, string> Bindings { get; }

    void AddOrUpdateBinding(string targetPropertyPath, object source, string sourcePropertyPath);

    void RemoveBinding(string targetPropertyPath);
}

public sealed class ReactiveBinding : DisposableReactiveObject, IReactiveBinding
{
    public ReactiveBinding(object target, string targetPropertyPath, object source, string sourcePropertyPath)
    {
        TargetPropertyPath = targetPropertyPath;
        SourceWatcher = new PropertyPathWatcher { Source = source, PropertyPath = sourcePropertyPath }.AddTo(Anchors);
        TargetWatcher = new PropertyPathWatcher { Source = target, PropertyPath = targetPropertyPath }.AddTo(Anchors);
        SourceWatcher.WhenAnyValue(x => x.Value, x => x.HasValue)
            .Where(x => x.Item2)
            .Subscribe(x => TargetWatcher.SetCurrentValue(x.Item1))
            .AddTo(Anchors);
    }

    public string TargetPropertyPath { get; }

    public PropertyPathWatcher SourceWatcher { get; }

    public PropertyPathWatcher TargetWatcher { get; }
}

/// <summary>An object whose properties can be bound to other objects' properties, one binding per target path.</summary>
public abstract class BindableReactiveObject : DisposableReactiveObject, IBindableReactiveObject
{
    private readonly SourceCache<IReactiveBinding, string> bindings = new(x => x.TargetPropertyPath);

    protected BindableReactiveObject()
    {
        bindings.Connect().DisposeMany().Subscribe().AddTo(Anchors);
        bindings.AddTo(Anchors);
    }

    public IObservableCache<IReactiveBinding, string> Bindings => bindings;

    public void AddOrUpdateBinding(string targetPropertyPath, object source, string sourcePropertyPath)
    {
        bindings.AddOrUpdate(new ReactiveBinding(this, targetPropertyPath, source, sourcePropertyPath));
    }

    public void RemoveBinding(string targetPropertyPath)
    {
        bindings.RemoveKey(targetPropertyPath);
    }
}
