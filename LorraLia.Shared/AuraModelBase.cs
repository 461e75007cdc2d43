using System;
using System.ComponentModel;
using System.Reactive.Linq;
using PoeShared.Bindings;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Shared;

/// <summary>
/// Base of every aura part. Reading Properties saves the model into new settings through
/// VisitSave; setting Properties loads the model through VisitLoad. The id travels with the
/// settings. Its properties can be bound to other models' properties (Bindings).
/// </summary>
public abstract class AuraModelBase<TProperties> : BindableReactiveObject, IAuraModel<TProperties>
    where TProperties : class, IAuraProperties, new()
{
    private string id;
    private bool isLoadingProperties;

    protected AuraModelBase()
    {
        Log = GetType().PrepareLogger();
    }

    protected IFluentLog Log { get; }

    public string Id
    {
        get => id;
        private set => this.RaiseAndSetIfChanged(ref id, value);
    }

    public bool IsLoadingProperties
    {
        get => isLoadingProperties;
        private set => this.RaiseAndSetIfChanged(ref isLoadingProperties, value);
    }

    public TProperties Properties
    {
        get
        {
            var properties = new TProperties();
            if (properties is ICanSetId canSetId)
            {
                canSetId.Id = Id;
            }

            VisitSave(properties);
            return properties;
        }
        set
        {
            // A null value loads the defaults of a new model (VisitLoad gets null).
            IsLoadingProperties = true;
            try
            {
                Id = value?.Id;
                VisitLoad(value);
            }
            finally
            {
                IsLoadingProperties = false;
            }

            this.RaisePropertyChanged();
        }
    }

    IAuraProperties IAuraModel.Properties
    {
        get => Properties;
        set => Properties = (TProperties)value;
    }

    protected virtual void VisitLoad(TProperties source)
    {
    }

    protected virtual void VisitSave(TProperties source)
    {
    }

    /// <summary>
    /// Raises a change of this model's Properties whenever the source's Properties change, so
    /// that the settings of a part held inside this model are saved with it.
    /// </summary>
    protected void RaisePropertiesWhen<T>(IAuraModel<T> source)
    {
        Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(x => source.PropertyChanged += x, x => source.PropertyChanged -= x)
            .Where(x => x.EventArgs.PropertyName == nameof(IAuraModel.Properties))
            .Subscribe(_ => this.RaisePropertyChanged(nameof(Properties)))
            .AddTo(Anchors);
    }

    public override string ToString()
    {
        return $"{GetType().Name}#{Id}";
    }
}
