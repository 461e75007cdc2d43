/*
 * Keeps a keyed set of conditions, each tying an aura or a folder (by id) to an expected active
 * state, and folds them into one IsActive. Each Entry watches the shared auras cache for its id
 * and is true while its expected state matches the live state. The owner combines the entries in
 * All or Any mode. The owner also counts entries and reports whether any entry can reach its own
 * aura through linked-aura triggers. Conditions are written to and read back from
 * AuraEvaluatorProperties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Core.Services;

internal sealed class AuraListStateEvaluator : AuraModelBase<AuraEvaluatorProperties>, IAuraListStateEvaluator
{
    private static readonly IFluentLog Logger = typeof(AuraListStateEvaluator).PrepareLogger();

    private static readonly Binder<AuraListStateEvaluator> Binder = new();

    /// <summary>
    /// Keyed by entry Id, so adding an existing id replaces the old entry rather than duplicating
    /// it.
    /// </summary>
    private readonly ISourceCache<IAuraEvaluator, string> evaluatorsCache;
    private readonly ISharedContext sharedContext;
    private bool isActive;
    private AuraEvaluatorOperationMode operationMode;
    private int count;
    private bool hasCyclicReferences;
    private bool allowSelfLink = true;
    /// <summary>
    /// Null by default, so new entries expect no linked element until a caller sets an expected
    /// state.
    /// </summary>
    private bool? defaultIsActive;

    private readonly ReadOnlyObservableCollection<IAuraEvaluator> evaluators;
    private readonly ReadOnlyObservableCollection<IAuraViewModel> auras;

    static AuraListStateEvaluator()
    {
        // Count and HasCyclicReferences are recomputed by the binder, which only runs once
        // attached in the constructor.
        Binder.Bind(x => x.Evaluators.Count).To(x => x.Count);
        Binder.Bind(x => x.Evaluators.Any(m => m.IsCyclicReference == true)).To(x => x.HasCyclicReferences);
    }

    public AuraListStateEvaluator(ISharedContext sharedContext)
    {
        this.sharedContext = sharedContext;
        evaluatorsCache = new SourceCache<IAuraEvaluator, string>(x => x.Id).AddTo(Anchors);
        // DisposeMany disposes entries when they are removed, replaced, or the cache is torn down,
        // which stops their subscriptions.
        evaluatorsCache.Connect().DisposeMany().Bind(out evaluators).Subscribe().AddTo(Anchors);
        // AutoRefresh on Aura makes an entry appear in Auras once its element resolves and leave
        // when Aura becomes null.
        evaluatorsCache.Connect().AutoRefresh(x => x.Aura).Filter(x => x.Aura != null).Transform(x => x.Aura, true).Bind(out auras).Subscribe().AddTo(Anchors);

        // All: every linked aura has its expected state; Any: at least one has.
        Observable.CombineLatest(
                evaluatorsCache.Connect().AutoRefresh(x => x.IsActive).ToCollection(),
                this.WhenAnyValue(x => x.OperationMode),
                (items, mode) => mode == AuraEvaluatorOperationMode.Any ? items.Any(x => x.IsActive == true) : items.All(x => x.IsActive == true))
            .Select(actual => (IsActive, actual))
            .Subscribe(HandleEvaluationChanged)
            .AddTo(Anchors);
        // Attaching after the pipelines exist lets the static bindings see the bound Evaluators
        // collection.
        Binder.Attach(this).AddTo(Anchors);
    }

    /// <summary>
    /// The aura that holds this evaluator; cyclic references are looked for only once it is known.
    /// </summary>
    public IAuraContext Context { get; set; }

    public bool AllowSelfLink
    {
        get => allowSelfLink;
        set => RaiseAndSetIfChanged(ref allowSelfLink, value);
    }

    /// <summary>
    /// Copied into ExpectedIsActive only when an entry is created; changing it leaves existing
    /// entries as they are.
    /// </summary>
    public bool? DefaultIsActive
    {
        get => defaultIsActive;
        set => RaiseAndSetIfChanged(ref defaultIsActive, value);
    }

    /// <summary>
    /// On an empty list, All mode gives true and Any mode gives false. With three entries of which
    /// two are true, All gives false and Any gives true.
    /// </summary>
    public bool IsActive
    {
        get => isActive;
        private set => RaiseAndSetIfChanged(ref isActive, value);
    }

    public int Count
    {
        get => count;
        private set => RaiseAndSetIfChanged(ref count, value);
    }

    public bool HasCyclicReferences
    {
        get => hasCyclicReferences;
        private set => RaiseAndSetIfChanged(ref hasCyclicReferences, value);
    }

    /// <summary>
    /// A change here re-runs the combined evaluation through WhenAnyValue without any entry
    /// changing.
    /// </summary>
    public AuraEvaluatorOperationMode OperationMode
    {
        get => operationMode;
        set => RaiseAndSetIfChanged(ref operationMode, value);
    }

    /// <summary>
    /// Re-adding an id replaces and disposes the old entry, so its expected state resets to
    /// DefaultIsActive.
    /// </summary>
    public IAuraEvaluator Add(string auraId)
    {
        var entry = new Entry(this, auraId, sharedContext.AurasById) { ExpectedIsActive = DefaultIsActive };
        evaluatorsCache.AddOrUpdate(entry);
        return entry;
    }

    /// <summary>
    /// Links a folder: the condition holds while an aura below the folder (the aura that holds this
    /// evaluator left out) has the expected state. The auras below it are followed through the
    /// folder, so their own conditions are dropped.
    /// </summary>
    public IAuraEvaluator AddFolderById(string folderId)
    {
        // Only entries whose element is resolved can be tested against the folder. Unresolved ones
        // stay even if they would lie below it.
        evaluatorsCache.Remove(evaluatorsCache.Items.Where(x => x.Aura != null && IsBelow(x.Aura, folderId)).ToArray());
        // The folder id is both the cache key and FolderId, which marks the entry as a folder
        // condition.
        var entry = new Entry(this, folderId, sharedContext.AurasById, folderId) { ExpectedIsActive = DefaultIsActive };
        evaluatorsCache.AddOrUpdate(entry);
        return entry;
    }

    public void Remove(string auraId)
    {
        evaluatorsCache.RemoveKey(auraId);
    }

    public bool Contains(string auraId)
    {
        // True for aura and folder entries alike, since both are keyed by id.
        return evaluatorsCache.Lookup(auraId).HasValue;
    }

    public void Clear()
    {
        evaluatorsCache.Clear();
    }

    public ReadOnlyObservableCollection<IAuraEvaluator> Evaluators => evaluators;
    public ReadOnlyObservableCollection<IAuraViewModel> Auras => auras;

    protected override void VisitSave(AuraEvaluatorProperties rhs)
    {
        // Aura conditions whose element is not currently resolved are left out of the saved list, so
        // a save while an element is missing drops that condition; folder conditions are kept.
        rhs.Conditions = evaluatorsCache.Items
            .OfType<Entry>()
            .Where(x => x.Aura != null || x.FolderId != null)
            .Select(
                x => new AuraStateDescriptor
                {
                    AuraId = x.FolderId == null ? x.Id : null,
                    FolderId = x.FolderId,
                    IsActive = x.ExpectedIsActive,
                }).ToArray();
        rhs.OperationMode = operationMode;
    }

    protected override void VisitLoad(AuraEvaluatorProperties rhs)
    {
        // Clearing first makes a load replace the current conditions rather than merge with them.
        Clear();
        rhs.Conditions
            .Where(x => x.IsValid)
            .ForEach(HandleAura);
        // Set after the conditions, so the mode change triggers one more evaluation over the full
        // list.
        OperationMode = rhs.OperationMode;
    }

    /// <summary>
    /// The expected part is the previous IsActive, captured before this assignment; it is used only
    /// in the log lines.
    /// </summary>
    private void HandleEvaluationChanged((bool expected, bool actual) args)
    {
        if (Logger.IsDebugEnabled)
        {
            Logger.Debug($"[{Context}][Evaluator] Evaluation changed: {args.expected} => {args.actual}");
        }
        IsActive = args.actual;
        if (Logger.IsDebugEnabled)
        {
            Logger.Debug($"[{Context}][Evaluator] IsActive after evaluation changed: {args.expected} => {args.actual}");
        }
    }

    /// <summary>
    /// An empty or null FolderId means an aura condition. The saved expected state then overrides
    /// the DefaultIsActive set by Add.
    /// </summary>
    private void HandleAura(AuraStateDescriptor x)
    {
        (string.IsNullOrEmpty(x.FolderId) ? Add(x.AuraId) : AddFolderById(x.FolderId)).ExpectedIsActive = x.IsActive;
    }

    /// <summary>
    /// Walks parent folders upward, so the aura's own id is never matched. For an aura in A/B and
    /// folderId A, the loop checks B, then A, and returns true.
    /// </summary>
    private static bool IsBelow(IAuraViewModel aura, string folderId)
    {
        for (var folder = aura.ParentFolder; folder != null; folder = folder.ParentFolder)
        {
            if (folder.Id == folderId)
            {
                return true;
            }
        }

        return false;
    }

    private sealed class Entry : DisposableReactiveObject, IAuraEvaluator
    {
        private static readonly Binder<Entry> Binder = new();

        /// <summary>
        /// Gives access to the shared context and to the owner's Context for the cycle check.
        /// </summary>
        private readonly AuraListStateEvaluator auraListStateEvaluator;

        private bool? expectedIsActive;
        private bool? isActive;
        private IAuraViewModel? aura;
        private bool? isCyclicReference;
        private IAuraViewModel[]? cyclicReferences;

        static Entry()
        {
            // Recomputed when Aura or its model properties change, since linked aura ids are read
            // from those properties.
            Binder
                .Bind(x => GetCyclicReferences(x.auraListStateEvaluator.sharedContext, x.auraListStateEvaluator.Context, x.Aura))
                .PropagateNullValues()
                .WithDependency(x => x.Aura!.Model.Properties)
                .To((x, cr) => x.CyclicReferences = cr);

            // Null or empty CyclicReferences both give false.
            Binder
                .Bind(x => x.CyclicReferences != null && x.CyclicReferences.Length > 0)
                .To((x, isCyclic) => x.IsCyclicReference = isCyclic);
        }

        public Entry(
            AuraListStateEvaluator auraListStateEvaluator,
            string id,
            IObservableCache<IAuraViewModel, string> aurasCache,
            string folderId = null)
        {
            this.auraListStateEvaluator = auraListStateEvaluator;

            Id = id;
            FolderId = folderId;
            
            // Aura follows the current value of each change the shared cache emits for this id.
            aurasCache
                .Watch(Id)
                .SubscribeToUntilDisposed(HandleAuraChange, this);

            // Clearing Aura on disposal drops the entry from the owner's Auras and resets the
            // cycle bindings.
            Disposable.Create(() => { Aura = default; })
                .AddTo(Anchors);

            // Entry.IsActive is true only when the expected state equals the linked element's live
            // IsActive. With no linked element the live side is null, so an expected value of null
            // gives true and a set expected value gives false. A folder is live as one element: active
            // while an aura below it is, null while it holds none.
            Observable.CombineLatest(
                    this.WhenAnyValue(x => x.ExpectedIsActive),
                    folderId == null
                        ? this.WhenAnyValue(x => x.Aura)
                            .Select(x => x?.WhenAnyValue(y => y.IsActive).Select(y => (bool?)y) ?? Observable.Return<bool?>(null))
                            .Switch()
                        : aurasCache.Connect()
                            .AutoRefresh(x => x.FullPath)
                            .AutoRefresh(x => x.IsActive)
                            .Filter(x => x.Id != auraListStateEvaluator.Context?.Id && IsBelow(x, folderId))
                            .ToCollection()
                            .Select(x => x.Count == 0 ? (bool?)null : x.Any(y => y.IsActive)),
                (expectedIsActive, auraIsActive) => (expectedIsActive: expectedIsActive, auraIsActive: auraIsActive))
                .Subscribe(x => IsActive = x.expectedIsActive == x.auraIsActive)
                .AddTo(Anchors);

            // Resets IsActive to null on disposal.
            Disposable.Create(() => { IsActive = default; })
                .AddTo(Anchors);
            Binder.Attach(this).AddTo(Anchors);
        }

        /// <summary>
        /// Cache key: an aura id, or the folder id for folder conditions.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The linked folder (its id is the entry's id), or null when the entry links an aura.
        /// </summary>
        public string FolderId { get; }

        public IAuraViewModel? Aura
        {
            get => aura;
            private set => RaiseAndSetIfChanged(ref aura, value);
        }

        public IAuraViewModel[]? CyclicReferences
        {
            get => cyclicReferences;
            private set => RaiseAndSetIfChanged(ref cyclicReferences, value);
        }

        public bool? IsCyclicReference
        {
            get => isCyclicReference;
            private set => RaiseAndSetIfChanged(ref isCyclicReference, value);
        }

        public bool? IsActive
        {
            get => isActive;
            private set => RaiseAndSetIfChanged(ref isActive, value);
        }

        /// <summary>
        /// Null means the condition expects no linked element.
        /// </summary>
        public bool? ExpectedIsActive
        {
            get => expectedIsActive;
            set => RaiseAndSetIfChanged(ref expectedIsActive, value);
        }

        /// <summary>
        /// Prints REQUIRED when the condition currently holds, !REQUIRED when it does not, and a
        /// blank when IsActive is null.
        /// </summary>
        public override string ToString()
        {
            return $"Id: {Id}, {(IsActive == true ? "REQUIRED" : IsActive == false ? "!REQUIRED" : " ")} Aura: {Aura?.FullPath ?? "[EMPTY]"} Evaluated: {Aura?.IsActive} Expected: {ExpectedIsActive}";
        }

        /// <summary>
        /// Returns every aura reachable from the linked aura when the owner's aura is among them.
        /// If context C is held and the linked aura A links B, and B links C, then the list [A, B,
        /// C] contains C and is returned. A self link gives [C] and counts as a cycle.
        /// </summary>
        private static IAuraViewModel[]? GetCyclicReferences(ISharedContext sharedContext, IAuraContext? context, IAuraViewModel? aura)
        {
            // Without a context, or without a linked element, no cycle check is possible, so null
            // is returned. IsCyclicReference then becomes false.
            if (context == null || aura == null)
            {
                return null;
            }

            var linkedAuras = new List<IAuraViewModel> { aura };
            // A breadth-first walk over a list that grows as it is read. Contains keeps each aura
            // to one entry, so the walk ends.
            for (var i = 0; i < linkedAuras.Count; i++)
            {
                linkedAuras.AddRange(GetLinkedAuraIds(linkedAuras[i])
                    .Select(x => sharedContext.AurasById.Lookup(x).ValueOrDefault())
                    .Where(x => x != null && !linkedAuras.Contains(x)).Distinct().ToArray());
            }
            // A reachable set without the owner's aura is no cycle, so null is returned rather
            // than the list.
            if (!linkedAuras.Any(x => x.Id == context.Id))
            {
                return null;
            }

            return linkedAuras.ToArray();
        }

        private static IEnumerable<string> GetLinkedAuraIds(IAuraViewModel aura)
        {
            // Only AuraModelProperties are searched. Within them, only non-null trigger values
            // implementing IHasLinkedAuraIds add ids.
            return ((aura.Model?.Properties as AuraModelProperties)?.TriggerProperties)
                .EmptyIfNull()
                .Where(x => x != null)
                .Select(x => x.Value)
                .OfType<IHasLinkedAuraIds>()
                .SelectMany(x => x.LinkedAuraIds.EmptyIfNull());
        }

        /// <summary>
        /// The change's Current value becomes the linked element.
        /// </summary>
        private void HandleAuraChange(Change<IAuraViewModel, string> change)
        {
            Aura = change.Current;
        }
    }
}
