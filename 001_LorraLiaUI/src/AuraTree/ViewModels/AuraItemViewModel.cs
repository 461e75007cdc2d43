using System.Reactive.Disposables;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.AuraTree.ViewModels;

internal sealed partial class AuraItemViewModel : OverlayAuraViewModelBase
{
    private static readonly Binder<AuraItemViewModel> Binder = new();

    private readonly SerialDisposable trackingDisposable = new();
    private readonly IFactory<IEyeAuraModel, IAuraModelController> auraModelControllerFactory;
    private readonly ICommand loadCommand;
    private readonly ICommand unloadCommand;
    private AuraModelProperties modelProperties;

    public override ICommand LoadAuraCommand => loadCommand;

    public override ICommand UnloadAuraCommand => unloadCommand;

    private AuraModelProperties ModelProperties
    {
        get => modelProperties;
        set => RaiseAndSetIfChanged(ref modelProperties, value);
    }

    protected override void VisitSave(OverlayAuraProperties target)
    {
        // VisitSave requires ModelProperties to be set already, either by an earlier VisitLoad
        // with no model or by a previous save; the guard throws before anything is written to
        // target.
        Guard.ArgumentNotNull(ModelProperties, nameof(ModelProperties));

        var auraModel = (IAuraModel)Model;
        // A live model's properties take precedence over the cached copy, so edits made through
        // the model since the last load are the ones saved.
        if (auraModel?.Properties is AuraModelProperties currentModelProperties)
        {
            ModelProperties = currentModelProperties;
        }

        // Model properties go first, then path, creation time and flags overwrite target, so those
        // four always reflect this view model.
        ModelProperties.TransferPropertiesTo(target);
        target.FullPath = FullPath;
        target.CreatedAt = CreatedAt;
        target.IsArchived = IsArchived;
        target.IsLoaded = IsLoaded;
    }

    protected override void VisitLoad(OverlayAuraProperties source)
    {
        Log.Debug(() => "Setting new properties");

        // With a model present, only the model receives the loaded properties and ModelProperties
        // stays as it was until the next save refreshes it.
        var model = Model;
        if (model != null)
        {
            ((IAuraModel)model).Properties = source;
        }
        else
        {
            ModelProperties = source;
        }

        // CreatedAt is not restored here, although VisitSave writes it.
        FullPath = source.FullPath;
        {
            IsArchived = source.IsArchived;
            IsLoaded = source.IsLoaded;
        }
    }

    [UsedImplicitly]
    private void LogLoadRequested()
    {
        Log.Debug(() => $"Requesting aura load");
    }
    
    private void MarkLoaded()
    {
        IsLoaded = true;
    }

    private void MarkUnloaded()
    {
        IsLoaded = false;
    }

    private void ApplyLoadArchiveState(LoadArchiveState<bool, bool> state)
    {
        UpdateLoadState(state.isLoaded, state.isArchived);
    }

    private void RaiseIsLoadedChanged()
    {
        base.RaisePropertyChanged("IsLoaded");
    }

    private void RaiseIsUnloadedChanged()
    {
        base.RaisePropertyChanged("IsUnloaded");
    }

    [UsedImplicitly]
    private void LogAuraReloaded()
    {
        Log.Debug(() => $"Aura reloaded, updating it's parent state");
    }
}
