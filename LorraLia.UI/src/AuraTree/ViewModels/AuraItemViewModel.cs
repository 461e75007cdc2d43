/*
 * Keeps an aura's saved settings and runs a model controller for the aura only while it is loaded
 * and not archived. The controller comes from a factory and is rebuilt or dropped whenever
 * IsLoaded or IsArchived changes. Saving copies settings from the running model when there is one,
 * otherwise from the stored ModelProperties. Loading pushes settings into the running model, or
 * stores them for the next model that gets built.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Models;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using LorraLia.UI.Core.Services;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.AuraTree.ViewModels;

internal sealed partial class AuraItemViewModel : OverlayAuraViewModelBase, IAuraModelController
{
    /// <summary>
    /// One binder is shared by every instance; each instance joins it through Attach in the
    /// constructor.
    /// </summary>
    private static readonly Binder<AuraItemViewModel> Binder = new();

    /// <summary>
    /// Holds the current model's anchors; assigning a new value disposes the previous one, which
    /// tears down the old model.
    /// </summary>
    private readonly SerialDisposable trackingDisposable = new();
    private readonly IFactory<IEyeAuraModel, IAuraModelController> auraModelControllerFactory;
    private readonly ICommand loadCommand;
    private readonly ICommand unloadCommand;
    private readonly IUiSharedResourceLatch modelLatch;
    private AuraModelProperties modelProperties;

    static AuraItemViewModel()
    {
        // IsActive stays null until a model exists and the view model is initialized, so the UI
        // can tell "unknown" apart from false.
        Binder.BindIf(x => x.Model != null, x => x.IsInitialized ? x.Model.IsActive : default(bool?)).Else(_ => default(bool?)).To(x => x.IsActive);
    }

    public AuraItemViewModel(
        OverlayAuraProperties properties,
        IAuraFolderService folderContext,
        IClock clock,
        IFactory<IEyeAuraModel, IAuraModelController> auraModelControllerFactory,
        IUiSharedResourceLatch modelLatch,
        [Dependency("BackgroundScheduler")] IScheduler bgScheduler,
        [Dependency("UiScheduler")] IScheduler uiScheduler) : base(properties, folderContext, clock, bgScheduler, uiScheduler)
    {
        this.auraModelControllerFactory = auraModelControllerFactory;
        this.modelLatch = modelLatch;
        // Registering the holder with Anchors disposes any running model together with this view
        // model.
        trackingDisposable.AddTo(Anchors);
        loadCommand = CommandWrapper.Create(MarkLoaded);
        unloadCommand = CommandWrapper.Create(MarkUnloaded);
        // The aura runs (has a model) only while it is loaded and not archived.
        this.WhenAnyValue(x => x.IsLoaded, x => x.IsArchived)
            .Subscribe(x => ApplyLoadArchiveState(x))
            .AddTo(Anchors);
        Binder.Attach(this).AddTo(Anchors);
    }

    public override ICommand LoadAuraCommand => loadCommand;

    public override ICommand UnloadAuraCommand => unloadCommand;

    private AuraModelProperties ModelProperties
    {
        get => modelProperties;
        set => RaiseAndSetIfChanged(ref modelProperties, value);
    }

    protected override void VisitSave(OverlayAuraProperties target)
    {
        // ModelProperties must already be set, for example by VisitLoad, before a save; the guard
        // runs before the model is consulted.
        Guard.ArgumentNotNull(ModelProperties, nameof(ModelProperties));

        var auraModel = (IAuraModel)Model;
        // A running model may hold edits made after the last load, so its properties replace the
        // stored copy before the copy is written out.
        if (auraModel?.Properties is AuraModelProperties currentModelProperties)
        {
            ModelProperties = currentModelProperties;
        }

        ModelProperties.TransferPropertiesTo(target);
        target.FullPath = FullPath;
        target.CreatedAt = CreatedAt;
        target.IsArchived = IsArchived;
        target.IsLoaded = IsLoaded;
    }

    protected override void VisitLoad(OverlayAuraProperties source)
    {
        Log.Debug(() => "Setting new properties");

        var model = Model;
        // When a model is running, the settings go straight into it and ModelProperties is left
        // alone; the next save reads them back from the model.
        if (model != null)
        {
            ((IAuraModel)model).Properties = source;
        }
        else
        {
            ModelProperties = source;
        }

        FullPath = source.FullPath;
        {
            // Setting these fires the IsLoaded/IsArchived subscription, which can rebuild the
            // model from ModelProperties, once for each value that changes.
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

    private void ApplyLoadArchiveState((bool isLoaded, bool isArchived) state)
    {
        UpdateLoadState(state.isLoaded, state.isArchived);
    }

    /// <summary>
    /// Drops the running model, then builds a new one from the saved settings when the aura is
    /// loaded and not archived; the latch is held for the swap.
    /// </summary>
    private void UpdateLoadState(bool isLoaded, bool isArchived)
    {
        // The latch is marked busy for the whole swap and released when the token is disposed at
        // method exit.
        using var token = modelLatch.Busy();
        // The old model is disposed before Model is cleared, so two models never run side by side.
        trackingDisposable.Disposable = null;
        Model = null;
        if (!isLoaded || isArchived)
        {
            return;
        }

        var anchors = new CompositeDisposable();
        // Adding the controller to the new anchors means the next swap disposes it.
        var auraModel = auraModelControllerFactory.Create(this).AddTo(anchors);
        // Properties are set before the controller is published through Model, so binders never
        // see it unconfigured.
        auraModel.Properties = ModelProperties;
        Model = auraModel;
        trackingDisposable.Disposable = anchors;
    }

    private void RaiseIsLoadedChanged()
    {
        // Raises the notification by name without changing any stored value.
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
