/*
 * Combines the auras under one folder into a single active state. It resolves the folder from its
 * id and keeps a list of per-aura evaluators, one for each aura under that folder's path, which is
 * rebuilt as paths or load states change. It then folds their IsActive values with the configured
 * condition into its own IsActive. The constructor wires these steps in order: folder lookup,
 * filter predicate, evaluator list, read-only view, and finally the static binder that reads that
 * view. Every subscription is added to Anchors.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class AuraListEvaluatorImpl : BaseAuraListEvaluator
{
    private static readonly Binder<AuraListEvaluatorImpl> binder = new();

    private readonly SharedContextService context;
    private readonly IScheduler presentationScheduler;
    
    private readonly IReadOnlyObservableCollection<IAuraEvaluator> evaluatorsReadOnly;
    private readonly ISourceListEx<IAuraEvaluator> evaluatorsSource;
    private readonly PoeShared.Logging.IFluentLog Log;
    private readonly string folderId;
    private IAuraFolderModel folder;
    private AuraEvaluatorConditionType? condition;

    static AuraListEvaluatorImpl()
    {
        // Null is checked first: with no condition, no child evaluators, or any child whose
        // IsActive is null, the result is null. Otherwise And needs all children true, Or needs
        // any true, and Not needs all false. For example, Or over [true, false] gives true, and
        // Not over [false, false] gives true.
        binder
            .BindIf(x => x.Condition == null || x.evaluatorsReadOnly.Count <= 0 || x.evaluatorsReadOnly.Any(y => y.IsActive == null),
                x => default(bool?))
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.And,
                x => x.evaluatorsReadOnly.All(y => y.IsActive == true))
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.Or,
                x => x.evaluatorsReadOnly.Any(y => y.IsActive == true))
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.Not,
                x => x.evaluatorsReadOnly.All(y => y.IsActive == false))
            .Else(x => default(bool?))
            .To((x, value) => x.IsActive = value);
    }
    
    public AuraListEvaluatorImpl(
        SharedContextService sharedContext,
        AuraStateDescriptor auraStateDescriptor,
        [Dependency("Trggr")] IScheduler presentationScheduler)
    {
        this.context = sharedContext;
        this.presentationScheduler = presentationScheduler;
        
        Log = GetType().PrepareLogger().WithSuffix(() => $" folder: {FolderId}");

        // A folder descriptor must be valid and carry no AuraId and no fixed IsActive, because
        // this evaluator computes IsActive from its children.
        if (!auraStateDescriptor.IsValid)
        {
            throw new ArgumentException($"Descriptor is invalid: {auraStateDescriptor}");
        }
        
        if (!string.IsNullOrEmpty(auraStateDescriptor.AuraId))
        {
            throw new ArgumentException($"Descriptor has invalid FolderId: {auraStateDescriptor}");
        }
        
        if (auraStateDescriptor.IsActive.HasValue)
        {
            throw new ArgumentException($"Descriptor has invalid IsActive value: {auraStateDescriptor}");
        }
        
        this.folderId = auraStateDescriptor.FolderId;
        Condition = auraStateDescriptor.Condition;
        // Switch drops the previous folder's watch whenever FolderId changes, so Folder tracks
        // only the current id.
        this.WhenAnyValue(x => x.FolderId)
            .Select(folderId => ((ISharedContext)context).FoldersById.WatchCurrentValue(folderId)) 
            .Switch()
            .Subscribe(folder => this.Folder = folder)
            .AddTo(Anchors);

        // The path value is not used in the result, but it rebuilds the predicate when the
        // folder's FullPath changes, which makes the filter run again.
        var folderChanges = this
            .WhenAnyValue(x => x.Folder)
            .CombineLatest(
                this.WhenAnyValue(x => x.Folder).SwitchIfNotDefault(folder => folder.WhenAnyValue(x => x.FullPath)),
                this.WhenAnyValue(x => x.Context),
                (folder, path, context) => new { folder, context })
            .Select(x => new Func<IAuraViewModel, bool>(aura => IsMatch(aura, x.folder, x.context, auraStateDescriptor.IsLoaded)));
        
        // An aura is checked against the filter again whenever its FullPath or IsLoaded changes.
        var evaluatorsChangeSet = ((ISharedContext)context).AurasById.Connect()
            .RemoveKey()
            .AutoRefreshOnObservableSynchronized(aura => aura.WhenAnyValue(x => x.FullPath, x => x.IsLoaded))
            .Filter(folderChanges)
            .Transform(aura => (IAuraEvaluator)new AuraEvaluatorImpl(
                    Log,
                    new AuraStateDescriptor{AuraId = aura.Id},
                    context,
                    presentationScheduler)
                .InheritContext(this));

        // DisposeMany disposes each child evaluator when it leaves the list.
        evaluatorsSource = evaluatorsChangeSet
            .DisposeMany()
            .ToSourceListEx()
            .AddTo(Anchors);
        
        Evaluators.Connect()
            .BindToCollection(out evaluatorsReadOnly)
            .Subscribe()
            .AddTo(Anchors);
        
        // This has to run last, because the binder rules read evaluatorsReadOnly, which is
        // assigned only just above.
        binder.Attach(this).AddTo(Anchors);
    }

    private static bool IsMatch(IAuraViewModel auraViewModel, IAuraFolderModel folder, IAuraContext context, bool? isLoaded)
    {
        if (folder == null)
        {
            return false;
        }
        // Excludes the aura whose Id equals the context's Id, so that aura never becomes one of
        // this evaluator's children.
        if (auraViewModel.Id == context?.Id)
        {
            return false;
        }
        // When the descriptor sets IsLoaded, only auras in that load state match; when it is null,
        // load state is ignored.
        if (isLoaded.HasValue && auraViewModel.IsLoaded != isLoaded.Value)
        {
            return false;
        }
        
        return PathUtils.IsDirOrSubDir(folder.FullPath, auraViewModel.FullPath);
    }

    public string FolderId => folderId;

    public IAuraFolderModel Folder
    {
        get => folder;
        private set => RaiseAndSetIfChanged(ref folder, value);
    }

    public AuraEvaluatorConditionType? Condition
    {
        get => condition;
        private set => RaiseAndSetIfChanged(ref condition, value);
    }
    
    public override IObservableList<IAuraEvaluator> Evaluators => evaluatorsSource;
    /// <summary>
    /// Stores only FolderId and Condition; the descriptor's IsLoaded, which the constructor uses
    /// for filtering, is not written back.
    /// </summary>
    protected override AuraStateDescriptor CreateStateDescriptor()
    {
        return new AuraStateDescriptor
        {
            FolderId = this.FolderId,
            Condition = Condition,
        };
    }
}
