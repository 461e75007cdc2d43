// Stand-in for the maker's PoeShared library (not served by any registry): a reactive object made
// from a settings record. It keeps the settings it was made with; Properties gives a new record
// that VisitSave fills from the object's current state.
using PoeShared.Scaffolding;

namespace PoeShared.Services;

public abstract class ConfigurableReactiveObjectWithProperties<TProperties> : DisposableReactiveObject where TProperties : new()
{
    protected ConfigurableReactiveObjectWithProperties(TProperties initialProperties)
    {
        InitialProperties = initialProperties;
    }

    public TProperties InitialProperties { get; }

    public TProperties Properties
    {
        get
        {
            var result = new TProperties();
            VisitSave(result);
            return result;
        }
    }

    protected virtual void VisitSave(TProperties target)
    {
    }
}
