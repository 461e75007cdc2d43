/*
 * Tracks one bindable property of whichever model is set as Source: its current value, the value's
 * text form, whether a value exists, and the binding for its path. Each Source change is passed to
 * a path watcher, whose value and presence then flow into Value, ValueAsString and HasValue. The
 * same Source change also restarts the watch on the model's binding collection for that path,
 * which feeds ResolvedBinding. Name, owner and property info are fixed when the object is built.
 */
using System;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using ReactiveUI;
using LorraLia.Shared.Bindings;
using log4net;
using PoeShared.Scaffolding;
using PoeShared.Bindings;
using Unity;
using PropertyBinder;
using PoeShared.Native;
using PoeShared.Modularity;
using PoeShared.Services;

namespace LorraLia.UI.Bindings.ViewModels;

internal sealed class BindablePropertyWrapperViewModel : DisposableReactiveObject
{
    private static readonly Binder<BindablePropertyWrapperViewModel> Binder = new();
        
    private readonly PropertyPathWatcher watcher;
    private string name;

    private IAuraModel source;
    private readonly AuraBindingsEditor owner;
    private readonly BindablePropertyInfo bindablePropertyInfo;
    private IReactiveBinding resolvedBinding;
    private readonly bool resolveBinding;
    private string valueAsString;
    private object value;
    private bool hasValue;

    public BindablePropertyWrapperViewModel(AuraBindingsEditor owner, BindablePropertyInfo bindablePropertyInfo)
    {
        this.owner = owner;
        this.bindablePropertyInfo = bindablePropertyInfo;
        name = bindablePropertyInfo.Name;
        // Always true here, because nothing else in this class sets it.
        resolveBinding = true;
        // The watcher's path is set once here, and only its Source changes later.
        watcher = new PropertyPathWatcher { PropertyPath = bindablePropertyInfo.PropertyPath }.AddTo(Anchors);

        // The value shown is the one at the property's path on Source, and the binding shown is the
        // one that writes that property, if any.
        this.WhenAnyValue(x => x.Source).Subscribe(x => watcher.Source = x).AddTo(Anchors);
        watcher.WhenAnyValue(x => x.Value, x => x.HasValue)
            .Subscribe(x =>
            {
                // Value has no setter, so the field is written directly and the change is raised
                // by hand. A null value gives a null ValueAsString.
                value = x.Item1;
                RaisePropertyChanged(nameof(Value));
                ValueAsString = x.Item1?.ToString();
                HasValue = x.Item2;
            })
            .AddTo(Anchors);
        // Switch drops the previous model's binding stream on each Source change, so an old model
        // cannot overwrite ResolvedBinding. A null or non-bindable Source yields null, and so does
        // a Remove change for the path.
        this.WhenAnyValue(x => x.Source)
            .Select(x => x is IBindableReactiveObject bindable
                ? bindable.Bindings.Watch(bindablePropertyInfo.PropertyPath).Select(change => change.Reason == ChangeReason.Remove ? null : change.Current)
                : Observable.Return(default(IReactiveBinding)))
            .Switch()
            .Subscribe(x =>
            {
                resolvedBinding = x;
                RaisePropertyChanged(nameof(ResolvedBinding));
            })
            .AddTo(Anchors);
    }

    public string Name => name;

    public IAuraModel Source
    {
        get => source;
        set => this.RaiseAndSetIfChanged(ref source, value);
    }

    public AuraBindingsEditor Owner => owner;

    public BindablePropertyInfo BindablePropertyInfo => bindablePropertyInfo;

    public IReactiveBinding ResolvedBinding => resolvedBinding;

    public bool ResolveBinding => resolveBinding;

    public string ValueAsString
    {
        get => valueAsString;
        private set => this.RaiseAndSetIfChanged(ref valueAsString, value);
    }

    public object Value => value;

    public bool HasValue
    {
        get => hasValue;
        private set => this.RaiseAndSetIfChanged(ref hasValue, value);
    }
}
