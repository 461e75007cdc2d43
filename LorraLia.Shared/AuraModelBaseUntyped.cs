using System;
using PoeShared.Bindings;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Shared;

/// <summary>
/// The product's own code (no file of the first commit holds it): base of the aura parts whose
/// settings are not of one type. Reading Properties saves the model through SaveProperties,
/// setting them loads it through LoadProperties; the id travels with the settings.
/// </summary>
public abstract class AuraModelBase : BindableReactiveObject, IAuraModel
{
    private string id;

    protected AuraModelBase()
    {
        Log = GetType().PrepareLogger();
    }

    protected IFluentLog Log { get; }

    public virtual string Id => id;

    public IAuraProperties Properties
    {
        get => SaveProperties();
        set
        {
            id = value?.Id;
            LoadProperties(value);
            this.RaisePropertyChanged();
        }
    }

    protected virtual void LoadProperties(IAuraProperties properties)
    {
    }

    protected virtual IAuraProperties SaveProperties() => new EmptyAuraProperties();
}
