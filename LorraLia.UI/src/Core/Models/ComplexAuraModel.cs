/*
 * Combines cores, triggers and three action lists (on enter, while active, on exit) into one aura,
 * loads and saves them as property metadata, and runs the actions as its triggers turn on and off.
 * Static Binder rules derive Name, Path, HasProxies, IsReady and IsPaused from the fields and
 * child collections; the constructor builds every collection before attaching those rules, because
 * the rules read them. Each child list is filled through a ProxyCollection that creates children
 * with CreateModel, and all children with an Id are gathered into ChildrenById. When the triggers'
 * IsActive turns true, an operation slot is acquired through ReloadQuotas before the activity
 * tracker is set active, and the tracker's events call the three Execute methods, which check
 * IsActive and the pause state again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Drawing;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Bindings;
using LorraLia.Shared.Model;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Proxies;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Overlay.ViewModels;
using LorraLia.UI.Triggers.AuraIsActive;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Core.Models
{
    internal sealed class ComplexAuraModel : AuraModelBase<AuraModelProperties>, IEyeAuraModel, ICanSetPath, ICanSetContext, IHasId
    {
        static ComplexAuraModel()
        {
            // A null FullPath is treated as empty and a null result becomes empty; for example
            // FullPath "Folder\Sub\MyAura" gives Name "MyAura" here and Path "Folder\Sub" below.
            Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Name);
            Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty) ?? string.Empty).To(x => x.Path);
            Binder.Bind(x => x.Name).To(x => x.overlay.Name);
            // HasProxies is true while any of the five proxy collections reports proxies, and it
            // feeds both IsReady and IsPaused below.
            Binder.Bind(x => x.coreProxies.HasProxies || x.triggerProxies.HasProxies || x.onEnterActionsProxies.HasProxies || x.onExitActionsProxies.HasProxies || x.whileActiveActionsProxies.HasProxies).To(x => x.HasProxies);
            // Ready only when properties are not loading, no proxies remain and none of the five
            // proxy collections is loading; the first true value also sets IsInitialized.
            Binder.Bind(x => !x.IsLoadingProperties && !x.HasProxies && !x.coreProxies.IsLoading && !x.triggerProxies.IsLoading && !x.onEnterActionsProxies.IsLoading && !x.onExitActionsProxies.IsLoading && !x.whileActiveActionsProxies.IsLoading).To(x => x.IsReady);
            
            // An aura with no triggers and no actions is paused only by the workspace, a held
            // Pause rental or proxies; any other aura is also paused before initialization and
            // while it has zero triggers, e.g. one OnEnter action and no trigger stays paused.
            Binder.BindIf(x => x.triggers.Count <= 0 && x.onEnterActions.Count + x.whileActiveActions.Count + x.onExitActions.Count <= 0, x => x.sharedContextService.IsPaused || x.paused.IsBusy || x.HasProxies)
                .Else(x => !x.IsInitialized || x.HasProxies || x.sharedContextService.IsPaused || x.paused.IsBusy || x.triggers.Count <= 0).To(x => x.IsPaused);
            
            // One-way rule: the combined trigger evaluates with the condition this model stores
            // and saves.
            Binder.Bind(x => x.TriggersCondition).To(x => x.triggers.Condition);
        }
        
        /// <summary>
        /// Static field initializers run before the static constructor body, so Binder exists when
        /// the rules above are added; each instance applies them through Attach in the constructor.
        /// </summary>
        private static readonly Binder<ComplexAuraModel> Binder = new Binder<ComplexAuraModel>();
        private static readonly TimeSpan ThrottlePeriod = TimeSpan.FromMilliseconds(500);

        private readonly IClock clock;
        private readonly IEyeAuraWorkspace sharedContextService;
        private readonly ProxyCollection<IAuraCore> coreProxies;
        private readonly ComplexAuraCore auracore;
        private readonly IAuraModelFactory auraModelFactory;
        private readonly ObservableAsPropertyHelper<bool> isInitialized;
        /// <summary>
        /// Keyed by child Id, so two children with the same Id share one entry; children with a
        /// null or empty Id are filtered out before they reach it.
        /// </summary>
        private readonly SourceCache<IAuraModel, string> mutableChildrenById = new SourceCache<IAuraModel, string>(x => x.Id);
        private readonly ComplexAuraAction onEnterActions;
        private readonly ProxyCollection<IAuraAction> onEnterActionsProxies;
        private readonly ComplexAuraAction onExitActions;
        private readonly ProxyCollection<IAuraAction> onExitActionsProxies;
        /// <summary>
        /// Busy while any rental from Pause or from VisitLoad is held; the IsPaused rules read its
        /// IsBusy.
        /// </summary>
        private readonly ISharedResourceLatch paused;
        private readonly AuraOverlay overlay;
        private readonly ProxyCollection<IAuraTrigger> triggerProxies;
        private readonly ComplexAuraTrigger triggers;
        private readonly ComplexAuraAction whileActiveActions;
        private readonly ProxyCollection<IAuraAction> whileActiveActionsProxies;
        private readonly IAuraModelController auraModelController;
        
        private bool isPaused;
        private bool hasProxies;
        private bool isActive;
        private bool isReady;
        private readonly IAuraBindingsEditor bindingsEditor;
        /// <summary>
        /// Keyed by each pair's Key, so adding a pair with an existing key replaces the old value;
        /// the indexer reads from it.
        /// </summary>
        private readonly SourceCache<KeyValuePair<string, object>, string> variables;
        private readonly IComplexAuraCore cores;
        private readonly IComplexAuraTrigger triggersProxy;
        private readonly IComplexAuraAction onEnterActionsProxy;
        private readonly IComplexAuraAction whileActiveActionsProxy;
        private readonly IComplexAuraAction onExitActionsProxy;
        private AuraEvaluatorConditionType triggersCondition;
        private bool whileActiveActionsCanBeInterrupted;
        private string name;
        private string path;
        private string fullPath;
        private Rectangle? bounds;
        private IWindowHandle attachedWindow;
        private DateTime createdAt;
        private DateTime modifiedAt;
        private readonly ISharedContext sharedContext;
        private bool isSelected;

        public ComplexAuraModel(
            IAuraModelController auraModelController,
            IClock clock,
            IEyeAuraWorkspace sharedContext,
            IAuraModelFactory auraModelFactory,
            IAuraBindingsEditor bindingsEditor)
        {
            this.auraModelController = auraModelController;
            this.clock = clock;
            this.sharedContext = sharedContext;
            sharedContextService = sharedContext;
            this.auraModelFactory = auraModelFactory;
            this.bindingsEditor = bindingsEditor;

            // Everything added to Anchors is disposed together with the model.
            paused = new SharedResourceLatch().AddTo(Anchors);
            variables = new SourceCache<KeyValuePair<string, object>, string>(x => x.Key).AddTo(Anchors);
            auracore = new ComplexAuraCore().AddTo(Anchors);
            triggers = new ComplexAuraTrigger().AddTo(Anchors);
            onEnterActions = new ComplexAuraAction().AddTo(Anchors);
            whileActiveActions = new ComplexAuraAction().AddTo(Anchors);
            onExitActions = new ComplexAuraAction().AddTo(Anchors);
            // The interface-typed fields refer to the same instances as the concrete fields,
            // exposing them through the public properties.
            cores = auracore;
            triggersProxy = triggers;
            onEnterActionsProxy = onEnterActions;
            whileActiveActionsProxy = whileActiveActions;
            onExitActionsProxy = onExitActions;
            // Each proxy collection is given CreateModel as its factory, so children it creates
            // get this model as parent through the aura model factory.
            coreProxies = new ProxyCollection<IAuraCore>(auracore, CreateModel<IAuraCore>).AddTo(Anchors);
            triggerProxies = new ProxyCollection<IAuraTrigger>(triggers, CreateModel<IAuraTrigger>).AddTo(Anchors);
            onEnterActionsProxies = new ProxyCollection<IAuraAction>(onEnterActions, CreateModel<IAuraAction>).AddTo(Anchors);
            whileActiveActionsProxies = new ProxyCollection<IAuraAction>(whileActiveActions, CreateModel<IAuraAction>).AddTo(Anchors);
            onExitActionsProxies = new ProxyCollection<IAuraAction>(onExitActions, CreateModel<IAuraAction>).AddTo(Anchors);
            // The five child lists are merged into one stream, cast to IAuraModel, and keyed by Id
            // into mutableChildrenById, which ChildrenById exposes read-only.
            new[]
                {
                    auracore.Connect().Transform(x => (IAuraModel) x), triggers.Connect().Transform(x => (IAuraModel) x),
                    onEnterActions.Connect().Transform(x => (IAuraModel) x), whileActiveActions.Connect().Transform(x => (IAuraModel) x),
                    onExitActions.Connect().Transform(x => (IAuraModel) x)
                }
                .Or()
                .Filter(x => !string.IsNullOrEmpty(x.Id))
                .AddKey(x => x.Id)
                .PopulateInto(mutableChildrenById)
                .AddTo(Anchors);
            // A trigger that follows other auras looks for cyclic links from the aura that holds it;
            // a change of a trigger's settings is a change of the aura's settings.
            triggers.Connect()
                .OnItemAdded(x =>
                {
                    // Only evaluators of type AuraListStateEvaluator receive this aura as context;
                    // other LinkedAuras values are left unchanged.
                    if (x is IHasLinkedAuras { LinkedAuras: AuraListStateEvaluator evaluator })
                    {
                        evaluator.Context = this;
                    }
                })
                .WhenPropertyChanged(x => x.Properties, notifyOnInitialValue: false)
                .Subscribe(_ => this.RaisePropertyChanged(nameof(Properties)))
                .AddTo(Anchors);
            // overlays: the overlay of each core is on the screen while the aura holds an operation slot
            // (its activity tracker is active); a core that follows other auras gives its evaluator this
            // aura as context, as a trigger does.
            overlay = new AuraActivityTracker(clock).AddTo(Anchors);
            // SubscribeMany keeps one subscription per overlay core and disposes it when the core
            // is removed; WhenAnyValue emits the current value first, so a core added while the
            // tracker is active starts active.
            auracore.Connect()
                .OnItemAdded(x =>
                {
                    if (x is IHasLinkedAuras { LinkedAuras: AuraListStateEvaluator evaluator })
                    {
                        evaluator.Context = this;
                    }
                })
                .Filter(x => x is IOverlayAuraCore)
                .SubscribeMany(x => overlay.WhenAnyValue(y => y.IsActive).Subscribe(active => ((IOverlayAuraCore) x).IsActive = active))
                .Subscribe()
                .AddTo(Anchors);
            // Initialized once it is first ready: its settings are applied and every part is loaded.
            isInitialized = this.WhenAnyValue(x => x.IsReady).Where(x => x).Take(1).ToProperty(this, x => x.IsInitialized, scheduler: Scheduler.Immediate).AddTo(Anchors);
            // Attached only after every field and isInitialized exist, because the rules read the
            // proxy collections, the child lists and IsInitialized.
            Binder.Attach(this).AddTo(Anchors);

            // The aura is active while its triggers hold; its activity tracker then runs the
            // OnEnter actions once, the WhileActive actions periodically and, when the aura turns
            // inactive, the OnExit actions.
            triggers.WhenAnyValue(x => x.IsActive).Subscribe(x => IsActive = x).AddTo(Anchors);
            // The tracker receives the pause state derived by the Binder rules.
            this.WhenAnyValue(x => x.IsPaused).Subscribe(x => overlay.IsPaused = x).AddTo(Anchors);
            // It runs only while it holds one of the workspace's operation slots, whose count the
            // licence sets: it takes one when it turns active and gives it back when it turns inactive.
            this.WhenAnyValue(x => x.IsActive)
                .Select(x => x
                    ? Observable.Using(() => new SingleAssignmentDisposable(), quotaAnchors => Observable.FromAsync(token => ReloadQuotas(token, quotaAnchors)).Concat(Observable.Never<bool>()))
                    : Observable.Return(false))
                .Switch()
                .Subscribe(x => overlay.IsActive = x)
                .AddTo(Anchors);
            // Each tracker event is routed to an Execute method that checks activity and pause
            // again before running its actions.
            overlay.WhenActivated.Subscribe(ExecuteOnEnterActions).AddTo(Anchors);
            overlay.WhileActive.Subscribe(ExecuteWhileActiveActions).AddTo(Anchors);
            overlay.WhenDeactivated.Subscribe(ExecuteOnExitActions).AddTo(Anchors);
        }

        public IAuraModelController AuraModelController => auraModelController;

        /// <summary>
        /// Set only by the Binder rules from the static constructor.
        /// </summary>
        public bool IsPaused
        {
            get => isPaused;
            private set => RaiseAndSetIfChanged(ref isPaused, value);
        }

        public bool HasProxies
        {
            get => hasProxies;
            private set => RaiseAndSetIfChanged(ref hasProxies, value);
        }

        /// <summary>
        /// Set only from the combined trigger's IsActive in the constructor.
        /// </summary>
        public bool IsActive
        {
            get => isActive;
            private set => RaiseAndSetIfChanged(ref isActive, value);
        }

        public bool IsReady
        {
            get => isReady;
            private set => RaiseAndSetIfChanged(ref isReady, value);
        }

        /// <summary>
        /// False until IsReady first turns true, then stays true for the model's lifetime because
        /// only one value is taken; Scheduler.Immediate sets it synchronously.
        /// </summary>
        public bool IsInitialized => isInitialized.Value;
        public IAuraBindingsEditor BindingsEditor => bindingsEditor;
        public SourceCache<KeyValuePair<string, object>, string> Variables => variables;
        public IObservableCache<IAuraModel, string> ChildrenById => mutableChildrenById;
        public IComplexAuraCore Cores => cores;
        public IComplexAuraTrigger Triggers => triggersProxy;
        public IComplexAuraAction OnEnterActions => onEnterActionsProxy;
        public IComplexAuraAction WhileActiveActions => whileActiveActionsProxy;
        public IComplexAuraAction OnExitActions => onExitActionsProxy;

        [AuraProperty]
        public AuraEvaluatorConditionType TriggersCondition
        {
            get => triggersCondition;
            set => RaiseAndSetIfChanged(ref triggersCondition, value);
        }

        [AuraProperty]
        public bool WhileActiveActionsCanBeInterrupted
        {
            get => whileActiveActionsCanBeInterrupted;
            set => RaiseAndSetIfChanged(ref whileActiveActionsCanBeInterrupted, value);
        }

        /// <summary>
        /// Derived from FullPath by a Binder rule and pushed on to the tracker's Name.
        /// </summary>
        public string Name
        {
            get => name;
            private set => RaiseAndSetIfChanged(ref name, value);
        }

        public string Path
        {
            get => path;
            private set => RaiseAndSetIfChanged(ref path, value);
        }

        [AuraProperty]
        public string FullPath
        {
            get => fullPath;
            set => RaiseAndSetIfChanged(ref fullPath, value);
        }

        public Rectangle? Bounds => bounds;

        public IWindowHandle AttachedWindow
        {
            get => attachedWindow;
            private set => RaiseAndSetIfChanged(ref attachedWindow, value);
        }

        public DateTime CreatedAt => createdAt;

        public DateTime ModifiedAt
        {
            get => modifiedAt;
            private set => RaiseAndSetIfChanged(ref modifiedAt, value);
        }

        public ISharedContext SharedContext => sharedContext;
        public bool IsSelected => isSelected;

        /// <summary>
        /// The aura stays paused while the latch is busy; the caller must dispose the returned
        /// rental to release this pause.
        /// </summary>
        public IDisposable Pause()
        {
            return paused.Rent();
        }

        /// <summary>
        /// Returns the stored value for key, or null when the key is absent; e.g. a missing key
        /// gives null rather than throwing.
        /// </summary>
        public object this[string key] => Variables.Lookup(key) is {HasValue: true, Value: var val} ? val.Value : default;

        /// <summary>
        /// Hides the base method; wraps raw properties in metadata and delegates to the metadata
        /// overload.
        /// </summary>
        public new T CreateModel<T>(IAuraProperties auraProperties) where T : IAuraModel
        {
            var metadata = new PoeConfigMetadata<IAuraProperties>(auraProperties);
            return CreateModel<T>(metadata);
        }

        public new T CreateModel<T>(PoeConfigMetadata<IAuraProperties> auraProperties) where T : IAuraModel
        {
            // Passes this model to the factory as the parent of the new child.
            return auraModelFactory.CreateModelFromMetadata<T>(this, auraProperties);
        }

        /// <summary>
        /// Holding a pause rental for the whole load keeps actions from running while children are
        /// replaced; the rental is released when the method returns.
        /// </summary>
        protected override void VisitLoad(AuraModelProperties auraProperties)
        {
            using var pause = paused.Rent();
            // Setting FullPath first lets the Binder rules update Name and Path during the load.
            FullPath = auraProperties.FullPath;
            ModifiedAt = auraProperties.ModifiedAt;
            createdAt = auraProperties.CreatedAt;
            WhileActiveActionsCanBeInterrupted = auraProperties.WhileActiveActionsCanBeInterrupted;

            // EmptyIfNull lets a missing list load as an empty one.
            coreProxies.ApplyReferenceProperties(auraProperties.CoresProperties.EmptyIfNull());
            triggerProxies.ApplyReferenceProperties(auraProperties.TriggerProperties.EmptyIfNull());
            onEnterActionsProxies.ApplyReferenceProperties(auraProperties.OnEnterActionProperties.EmptyIfNull());
            TriggersCondition = auraProperties.TriggersConditionType;
            onExitActionsProxies.ApplyReferenceProperties(auraProperties.OnExitActionProperties.EmptyIfNull());
            whileActiveActionsProxies.ApplyReferenceProperties(auraProperties.WhileActiveActionProperties.EmptyIfNull());
        }

        /// <summary>
        /// Writes each child list as metadata, skipping children whose properties are null or
        /// empty, so a saved aura holds only the children it can load again.
        /// </summary>
        protected override void VisitSave(AuraModelProperties properties)
        {
            properties.FullPath = FullPath;
            properties.CreatedAt = CreatedAt;
            properties.ModifiedAt = ModifiedAt;
            properties.TriggersConditionType = TriggersCondition;
            properties.CoresProperties = Cores.Items.Select(x => x.Properties).Where(x => IsSerializable(Log, x)).Select(ToMetadata).ToArray();
            properties.TriggerProperties = Triggers.Items.Select(x => x.Properties).Where(x => IsSerializable(Log, x)).Select(ToMetadata).ToArray();
                
            properties.OnEnterActionProperties = OnEnterActions.Items.Select(x => x.Properties).Where(x => IsSerializable(Log, x)).Select(ToMetadata).ToArray();
            properties.WhileActiveActionProperties = WhileActiveActions.Items.Select(x => x.Properties).Where(x => IsSerializable(Log, x)).Select(ToMetadata).ToArray();
            properties.OnExitActionProperties = OnExitActions.Items.Select(x => x.Properties).Where(x => IsSerializable(Log, x)).Select(ToMetadata).ToArray();
            properties.WhileActiveActionsCanBeInterrupted = WhileActiveActionsCanBeInterrupted;
        }

        /// <summary>
        /// Runs OnEnter actions only when the list is not empty, the aura is active and neither the
        /// tracker state nor the aura is paused; a skip is logged.
        /// </summary>
        private void ExecuteOnEnterActions(AuraActivityTracker.IActivityState state)
        {
            if (!OnEnterActions.Items.Any())
            {
                return;
            }

            if (!isActive)
            {
                Log.Debug($"Aura is not active, skipping OnEnter actions, state: {state}");
                return;
            }

            if (state.IsPaused || IsPaused)
            {
                Log.Debug($"Aura is paused (context paused: {sharedContextService.IsPaused}), skipping OnEnter actions, state: {state}");
                return;
            }

            Log.Debug($"Executing OnEnter actions: {OnEnterActions.Items.Select(x => x.ToString()).DumpToString()}, triggers: {Triggers.Items.Select(x => x.ToString()).DumpToString()}");
            onEnterActions.Execute();
        }

        /// <summary>
        /// Mirrors ExecuteOnEnterActions but requires the aura to be inactive, so an exit event
        /// that arrives after reactivation runs nothing.
        /// </summary>
        private void ExecuteOnExitActions(AuraActivityTracker.IActivityState state)
        {
            if (!OnExitActions.Items.Any())
            {
                return;
            }

            if (isActive)
            {
                Log.Debug($"Aura is still active, skipping OnExit actions, state: {state}");
                return;
            }

            if (state.IsPaused || IsPaused)
            {
                Log.Debug($"Aura is paused (context paused: {sharedContextService.IsPaused}), skipping OnExit actions, state: {state}");
                return;
            }

            Log.Debug($"Executing OnExit actions: {OnExitActions.Items.Select(x => x.ToString()).DumpToString()}, triggers: {Triggers.Items.Select(x => x.ToString()).DumpToString()}");
            onExitActions.Execute();
        }

        /// <summary>
        /// Called for each WhileActive event from the tracker; it applies the same active and pause
        /// checks as ExecuteOnEnterActions.
        /// </summary>
        private void ExecuteWhileActiveActions(AuraActivityTracker.IActivityState state)
        {
            if (!WhileActiveActions.Items.Any())
            {
                return;
            }

            if (!isActive)
            {
                Log.Debug($"Aura is not active, skipping WhileActive actions, state: {state}");
                return;
            }

            if (state.IsPaused || IsPaused)
            {
                Log.Debug($"Aura is paused (context paused: {sharedContextService.IsPaused}), skipping WhileActive actions, state: {state}");
                return;
            }

            Log.Debug($"Executing WhileActive actions: {WhileActiveActions.Items.Select(x => x.ToString()).DumpToString()}, triggers: {Triggers.Items.Select(x => x.ToString()).DumpToString()}");
            whileActiveActions.Execute();
        }

        /// <summary>
        /// Reuses the metadata carried by properties loaded with metadata, and wraps any other
        /// properties in new metadata.
        /// </summary>
        private static PoeConfigMetadata<IAuraProperties> ToMetadata(IAuraProperties properties)
        {
            if (properties is AuraPropertiesWithMetadata sd)
            {
                return sd.Metadata;
            }
                
            return new PoeConfigMetadata<IAuraProperties>(properties);
        }

        /// <summary>
        /// Null properties are dropped without a message; EmptyAuraProperties are dropped with a
        /// warning.
        /// </summary>
        private static bool IsSerializable(IFluentLog logger, IAuraProperties properties)
        {
            if (properties == null)
            {
                return false;
            }

            if (properties is EmptyAuraProperties)
            {
                logger.Warn($"Skipping {nameof(EmptyAuraProperties)}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes one of the workspace's operation slots off the calling thread and stores its
        /// release handle in quotaAnchors, so disposing the anchor gives the slot back. Any failure,
        /// cancellation included, is reported as false instead of thrown.
        /// </summary>
        private async Task<bool> ReloadQuotas(CancellationToken cancellationToken, SingleAssignmentDisposable quotaAnchors)
        {
            try
            {
                // Task.Run moves BeginOperationAsync off the calling thread; the token cancels a
                // pending request when IsActive turns false and Switch drops this observable.
                var releaseUntilCompleted = await Task.Run(() => sharedContextService.BeginOperationAsync(cancellationToken), cancellationToken);
                // Switch disposes the Using scope when IsActive changes, which disposes
                // quotaAnchors and so the release handle stored here.
                quotaAnchors.Disposable = Disposable.Create(releaseUntilCompleted.Dispose);
                return true;
            }
            catch (Exception)
            {
                // A false result leaves the tracker inactive even while IsActive is true, so no
                // actions run without a slot.
                return false;
            }
        }
    }
}
