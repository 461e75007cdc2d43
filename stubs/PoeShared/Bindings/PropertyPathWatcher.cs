// Stand-in for the maker's PoeShared library (not served by any registry): follows a dotted
// property path ("A.B.C") on a source object and keeps its current value, re-reading it whenever
// an object along the path reports a change; the value at the path can also be written.
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace PoeShared.Bindings;

public sealed class PropertyPathWatcher : DisposableReactiveObject
{
    private readonly SerialDisposable pathAnchors = new();
    private object source;
    private string propertyPath;
    private object value;
    private bool hasValue;

    public PropertyPathWatcher()
    {
        pathAnchors.AddTo(Anchors);
        this.WhenAnyValue(x => x.Source, x => x.PropertyPath).Subscribe(_ => Update()).AddTo(Anchors);
    }

    public object Source
    {
        get => source;
        set => RaiseAndSetIfChanged(ref source, value);
    }

    public string PropertyPath
    {
        get => propertyPath;
        set => RaiseAndSetIfChanged(ref propertyPath, value);
    }

    public object Value
    {
        get => value;
        private set => RaiseAndSetIfChanged(ref this.value, value);
    }

    public bool HasValue
    {
        get => hasValue;
        private set => RaiseAndSetIfChanged(ref hasValue, value);
    }

    /// <summary>Writes the value at the path, converted to the property's type; false when the path does not lead to a writable property.</summary>
    public bool SetCurrentValue(object newValue)
    {
        var (owner, property) = ResolveLast();
        if (owner == null || property?.CanWrite != true)
        {
            return false;
        }

        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        property.SetValue(owner, newValue == null || type.IsInstanceOfType(newValue) ? newValue : Convert.ChangeType(newValue, type));
        return true;
    }

    private (object Owner, System.Reflection.PropertyInfo Property) ResolveLast()
    {
        if (source == null || string.IsNullOrEmpty(propertyPath))
        {
            return default;
        }

        var parts = propertyPath.Split('.');
        var current = source;
        for (var i = 0; current != null; i++)
        {
            var property = current.GetType().GetProperty(parts[i]);
            if (property == null || i == parts.Length - 1)
            {
                return (current, property);
            }

            current = property.CanRead ? property.GetValue(current) : null;
        }

        return default;
    }

    private void Update()
    {
        var anchors = new CompositeDisposable();
        pathAnchors.Disposable = anchors;
        if (source == null || string.IsNullOrEmpty(propertyPath))
        {
            (Value, HasValue) = (null, false);
            return;
        }

        var parts = propertyPath.Split('.');
        var current = source;
        for (var i = 0; i < parts.Length; i++)
        {
            if (current == null)
            {
                (Value, HasValue) = (null, false);
                return;
            }

            if (current is INotifyPropertyChanged notifier)
            {
                var name = parts[i];
                PropertyChangedEventHandler handler = (_, args) =>
                {
                    if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == name)
                    {
                        Update();
                    }
                };
                notifier.PropertyChanged += handler;
                anchors.Add(Disposable.Create(() => notifier.PropertyChanged -= handler));
            }

            var property = current.GetType().GetProperty(parts[i]);
            if (property?.CanRead != true)
            {
                (Value, HasValue) = (null, false);
                return;
            }

            current = property.GetValue(current);
        }

        (Value, HasValue) = (current, true);
    }
}
