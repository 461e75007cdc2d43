using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using log4net;
using PoeShared.Scaffolding;
using PoeShared.Bindings;
using Unity;
using PropertyBinder;
using PropertyTools.DataAnnotations;
using PoeShared.Native;
using PoeShared.Modularity;
using PoeShared.Services;

namespace LorraLia.UI.Bindings.ViewModels;

/// <summary>
/// Exposes one bindable property of an aura model to the editor: its name, source, binding and
/// current value.
/// </summary>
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

    public string Name => name;

    public IAuraModel Source => source;

    public AuraBindingsEditor Owner => owner;

    public BindablePropertyInfo BindablePropertyInfo => bindablePropertyInfo;

    public IReactiveBinding ResolvedBinding => resolvedBinding;

    public bool ResolveBinding => resolveBinding;

    /// <summary>
    /// Setter is private; the change notifications from RaiseAndSetIfChanged feed bindings such as
    /// the tree item's visibility.
    /// </summary>
    public string ValueAsString
    {
        get => valueAsString;
        private set => this.RaiseAndSetIfChanged(ref valueAsString, value);
    }

    public object Value => value;

    /// <summary>
    /// Tree entries bound to this stay hidden while this is false.
    /// </summary>
    public bool HasValue
    {
        get => hasValue;
        private set => this.RaiseAndSetIfChanged(ref hasValue, value);
    }
}
