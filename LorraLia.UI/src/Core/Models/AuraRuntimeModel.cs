/*
 * Runtime state of a single aura model, kept in sync by a shared static Binder. The Binder derives
 * Name and Path from FullPath, HasProxies and IsReady from five list sources (cores, triggers and
 * three action lists), and IsPaused from the pause controller, the pause latch and the trigger and
 * action counts. VisitLoad holds the pause latch while it refills the five sources from loaded
 * properties. Child models are made through the factory, with this model passed in. Variables
 * holds named values that the indexer reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using LorraLia.Shared.Model;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Bindings;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.Core.Models;

internal sealed partial class AuraRuntimeModel : AuraModelBase<AuraModelProperties>, IEyeAuraModel
{
    /// <summary>
    /// One Binder serves every instance; its rules are declared once in the static constructor.
    /// </summary>
    private static readonly Binder<AuraRuntimeModel> Binder = new();
    private static readonly TimeSpan DefaultActionCancelTimeout = TimeSpan.FromMilliseconds(500);
    private readonly IClock clock;
    private readonly AuraDependencies pauseController;
    private readonly IAuraListViewModel<IAuraCore> coresSource;
    private readonly ComplexAuraCore coresWrapper;
    private readonly IAuraModelFactory containerForAuraModel;
    private readonly ObservableAsPropertyHelper<bool> isInitialized;
    /// <summary>
    /// Exposed read-only through ChildrenById.
    /// </summary>
    private readonly SourceCache<IAuraModel, string> childrenWrapper;
    private readonly ComplexAuraAction onEnterActions;
    private readonly IAuraListViewModel<IAuraAction> onEnterActionsSource;
    private readonly ComplexAuraAction onExitActions;
    private readonly IAuraListViewModel<IAuraAction> onExitActionsSource;
    private readonly ISharedResourceLatch pauseLatch;
    private readonly AuraActivationSource primaryActivity;
    private readonly IAuraListViewModel<IAuraTrigger> triggersSource;
    private readonly ComplexAuraTrigger triggersWrapper;
    private readonly ComplexAuraAction whileActiveActions;
    private readonly IAuraListViewModel<IAuraAction> whileActiveActionsSource;
    private readonly IAuraModelController auraModelController;
    /// <summary>
    /// These four backing fields change only through their private setters, which the Binder rules
    /// drive.
    /// </summary>
    private bool isPaused;
    private bool hasProxies;
    private bool isActive;
    private bool isReady;

    static AuraRuntimeModel()
    {
        // A null FullPath becomes an empty string. The directory lookup below can yield null for
        // it, which becomes empty too. For "a/b/c.json", Name is "c.json" and Path is "a/b".
        Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Name);
        Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Path);
        // Keeps the primary activation source named after this model.
        Binder.Bind(x => x.Name).To(x => x.primaryActivity.Name);
        // True as soon as any one of the five sources reports proxies.
        Binder.Bind(x => x.coresSource.HasProxies || x.triggersSource.HasProxies || x.onEnterActionsSource.HasProxies || x.onExitActionsSource.HasProxies || x.whileActiveActionsSource.HasProxies).To(x => x.HasProxies);
        // Ready only when properties and all five sources have finished loading and no source has
        // proxies.
        Binder.Bind(x => !x.IsLoadingProperties && !x.HasProxies && !x.coresSource.IsLoading && !x.triggersSource.IsLoading && !x.onEnterActionsSource.IsLoading && !x.onExitActionsSource.IsLoading && !x.whileActiveActionsSource.IsLoading).To(x => x.IsReady);
        // With no triggers and no actions, only the controller, the latch or proxies can pause the
        // aura. Otherwise it is also paused when uninitialized or trigger-less. Example: no
        // triggers but one action takes the Else branch, and a trigger count of 0 pauses it. One
        // trigger, initialized, with a free latch and no proxies, is not paused.
        Binder.BindIf(
            x => x.triggersWrapper.Count <= 0 && x.onEnterActions.Count + x.whileActiveActions.Count + x.onExitActions.Count <= 0,
            ex => ex.pauseController.IsPaused || ex.pauseLatch.IsBusy || ex.HasProxies
        ).Else(
            ex => !ex.IsInitialized || ex.HasProxies || ex.pauseController.IsPaused || ex.pauseLatch.IsBusy || ex.triggersWrapper.Count <= 0
        ).To(x => x.IsPaused);
    }

    public IAuraModelController AuraModelController => auraModelController;
        
    public bool IsPaused
    {
        get => isPaused;
        private set
        {
            // The early return raises PropertyChanged only on a real change, so the Binder's
            // writes don't cause redundant notifications.
            if(isPaused == value)
            {
                return;
            }
            isPaused = value;
            RaisePropertyChanged(nameof(IsPaused));
        }
    }
        
    public bool HasProxies
    {
        get => hasProxies;
        private set
        {
            if(hasProxies == value)
            {
                return;
            }
            hasProxies = value;
            RaisePropertyChanged(nameof(HasProxies));
        }
    }
        
    public bool IsActive
    {
        get => isActive;
        private set
        {
            if(isActive == value)
            {
                return;
            }
            isActive = value;
            RaisePropertyChanged(nameof(IsActive));
        }
    }
        
    public bool IsReady
    {
        get => isReady;
        private set
        {
            if(isReady == value)
            {
                return;
            }

            isReady = value;
            RaisePropertyChanged(nameof(IsReady));
        }
    }

    public bool IsInitialized => isInitialized.Value;
        
    public IAuraBindingsEditor BindingsEditor { get; }

    public SourceCache<KeyValuePair<string, object>, string> Variables { get; } = new SourceCache<KeyValuePair<string, object>, string>(x => x.Key);

    public IObservableCache<IAuraModel, string> ChildrenById => childrenWrapper;
        
    public IComplexAuraCore Cores { get; }

    public IComplexAuraTrigger Triggers { get; }

    public IComplexAuraAction OnEnterActions { get; }

    public IComplexAuraAction WhileActiveActions { get; }

    public IComplexAuraAction OnExitActions { get; }

    [AuraProperty]
    public bool WhileActiveActionsCanBeInterrupted { get; set; }
        
    public string Name { get; private set; } = default!;
        
    public string Path { get; private set; }

    [AuraProperty]
    public string FullPath { get; set; }
        
    public Rectangle? Bounds { get; private set; }

    public IWindowHandle AttachedWindow { get; private set; }

    public DateTime CreatedAt { get; private set; }

    public DateTime ModifiedAt { get; private set; }
        
    public ISharedContext SharedContext { get; }
    
    public bool IsSelected { get; private set; }

    /// <summary>
    /// IsPaused reads pauseLatch.IsBusy, so a rent held by a caller can keep the model paused until
    /// it is disposed.
    /// </summary>
    public IDisposable Pause()
    {
        return pauseLatch.Rent();
    }

    public object? this[string key]
    {
        get
        {
            // Variables is keyed by Key, so a repeated key replaces the earlier entry. A missing
            // key returns null.
            var maybeCurrent = Variables.Lookup(key);
            return !maybeCurrent.HasValue ? default : maybeCurrent.Value.Value;
        }
    }

    public T CreateModel<T>(IAuraProperties properties) where T : IAuraModel
    {
        // Wraps raw properties in metadata so both overloads share one creation path.
        var metadata = new PoeConfigMetadata<IAuraProperties>(properties);
            
        return CreateModel<T>(metadata);
    }

    public T CreateModel<T>(PoeConfigMetadata<IAuraProperties> properties) where T : IAuraModel
    {
        // Passes this model as the first argument along with the metadata.
        return containerForAuraModel.youdukxutj<T>(this, properties);
    }

    protected override void VisitLoad(AuraModelProperties properties)
    {
        // The rent lasts for the whole method. This keeps the latch busy, and IsPaused true, while
        // the sources are refilled, and it is released when the method returns.
        using var rent = pauseLatch.Rent();
            
        FullPath = properties.FullPath;
        WhileActiveActionsCanBeInterrupted = properties.WhileActiveActionsCanBeInterrupted;
        ModifiedAt = properties.ModifiedAt;
        // EmptyIfNull turns a missing list into an empty load instead of passing null to the
        // source.
        coresSource.khrdokptpn(properties.CoresProperties.EmptyIfNull());
        triggersSource.khrdokptpn(properties.TriggerProperties.EmptyIfNull());
        onEnterActionsSource.khrdokptpn(properties.OnEnterActionProperties.EmptyIfNull());
        whileActiveActionsSource.khrdokptpn(properties.WhileActiveActionProperties.EmptyIfNull());
        onExitActionsSource.khrdokptpn(properties.OnExitActionProperties.EmptyIfNull());
    }
        
    /// <summary>
    /// Returns true only when the controller call completes and its result is handed to
    /// quotaAnchors. Any exception, including cancellation, yields false.
    /// </summary>
    private async Task<bool> hasResourcesLeft(CancellationToken cancellationToken, SingleAssignmentDisposable? quotaAnchors = default)
    {
        var releaseResources = true;
        try
        {
            // Runs the controller call on the thread pool with the same token, so cancellation can
            // end the wait.
            var pauseAnchor = await Task.Run(() => pauseController.sxblhcfktx(cancellationToken), cancellationToken);
            // A SingleAssignmentDisposable accepts one assignment. Assigning it again throws,
            // which the catch turns into false.
            quotaAnchors!.Disposable = Disposable.Create(pauseAnchor.Dispose);
        }
        catch (Exception)
        {
            releaseResources = false;
        }
        return releaseResources;
    }
}
