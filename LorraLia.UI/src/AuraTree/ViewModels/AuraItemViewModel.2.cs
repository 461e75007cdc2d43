/*
 * Builds and tears down the aura model behind an aura tree item. When the archived or loaded state
 * is processed, the previous model and its resources are released under a rented latch. A fresh
 * model is loaded only for an item that is loaded and not archived. Small handlers flip IsLoaded
 * or re-raise Name and Path notifications, and a static binder mirrors the model's activity into
 * IsActive.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels;

internal sealed partial class AuraItemViewModel : OverlayAuraTreeItemBase
{
    private static readonly IFluentLog Log = typeof(AuraItemViewModel).PrepareLogger();

    /// <summary>
    /// Shared by all instances, so its binding rules are declared once in the static constructor
    /// rather than per item.
    /// </summary>
    private static readonly Binder<AuraItemViewModel> Binder = new();
    

    /// <summary>
    /// Holds the resources of the currently loaded model; assigning a new value disposes the
    /// previous one, and null disposes without replacing.
    /// </summary>
    private readonly SerialDisposable loadedAuraModelDisposable = new();
    private readonly IUiSharedResourceLatch modelLatch;
    private readonly IFactory<IEyeAuraModel, IAuraModelController> controllerFactory;
    private readonly ICommand loadAuraCommand;
    private readonly ICommand unloadAuraCommand;

    static AuraItemViewModel()
    {
        // IsActive is null, not false, when there is no model or the item is not yet initialized;
        // a model that exists but is uninitialized still yields null.
        Binder.BindIf(x => x.Model != null, x => x.IsInitialized ? x.Model.IsActive : default(bool?)).Else(_ => default(bool?)).To(x => x.IsActive);
    }

    public override ICommand LoadAuraCommand => loadAuraCommand;

    public override ICommand UnloadAuraCommand => unloadAuraCommand;

    private void ProcessArchivedChanged()
    {
        Log.Debug(() => $"[{this}] Archived state was changed - {new {IsLoaded, IsArchived}}");

        // The latch stays rented for the whole swap and is released when the method returns.
        using var token = modelLatch.Rent();
        
        // The old model's resources are disposed before a replacement is created, so two models
        // never hold resources at once.
        loadedAuraModelDisposable.Disposable = null;
        Model = null;
        // An archived or unloaded item is left with Model null.
        if (!IsArchived && IsLoaded)
        {
            var (auraModel, auraModelDisposable) = LoadAuraModel();
            Model = auraModel;
            // Stored after Model is set so the next state change disposes exactly this model's
            // resources.
            loadedAuraModelDisposable.Disposable = auraModelDisposable;
        }

        Log.Debug(() => Model == null ? $"[{this}] No output aura model" : $"[{this}] Loaded aura {Model}");
    }

    private void ProcessIsVisibleChanged()
    {
        Log.Debug(() => $"[{this}] IsVisible flag was changed");
    }

    private void AuraModelLoadedHandler()
    {
        IsLoaded = true;
    }

    private void AuraModelUnloadedHandler()
    {
        IsLoaded = false;
    }

    private void AuraNameChangedHandler()
    {
        RaisePropertyChanged(nameof(Name));
    }

    private void AuraPathChangedHandler()
    {
        RaisePropertyChanged(nameof(Path));
    }

    private void ProcessIsActiveChanged()
    {
        Log.Debug(() => $"[{this}] IsActive flag updated");
    }

    private void SetAuraModelName(string name) => Name = name;

    private void UpdateConfig(IAuraProperties modelProperties)
    {
        if (modelProperties is not AuraModelProperties properties)
        {
            // Any other IAuraProperties implementation is rejected outright instead of being
            // partly applied.
            throw new ApplicationException($"Can't cast {modelProperties} to type {typeof(AuraModelProperties)}");
        }
        ModelProperties = properties;
    }
}
