/*
 * Derives a folder-level on/off state from the auras stored under one folder. The folder model is
 * looked up by id and kept current, and a filter built from the folder, its path and the context
 * selects matching auras from the shared aura cache. Each matching aura is wrapped in its own
 * evaluator. A static binder then combines the children's IsActive values according to Condition.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class FolderEvaluatorList : AuraListEvaluatorBase
{
    private readonly AuraDependencies sharedContext;
    private readonly IScheduler uiScheduler;

    private static readonly Binder<FolderEvaluatorList> Binder = new();
    private readonly IReadOnlyObservableCollection<IAuraEvaluator> evaluators;
    private readonly ISourceListEx<IAuraEvaluator> infoProviders;

    private readonly IFluentLog Log;
    public string FolderId { get; }
    public IAuraFolderModel Folder { get; private set; }
    
    public AuraEvaluatorConditionType? Condition { get; }

    /// <summary>
    /// Any unknown child state, a missing condition or an empty list gives null. Otherwise, for
    /// children true, false, true: All gives false, None gives false, Any gives true and NotAll
    /// gives true.
    /// </summary>
    static FolderEvaluatorList()
    {
        Binder.BindIf(x => x.Condition == null || x.evaluators.Count <= 0 || x.evaluators.Any(y => y.IsActive == null), x => (bool?) null)
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.All, x => x.evaluators.All(y => y.IsActive == true))
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.None, x => x.evaluators.All(y => y.IsActive == false))
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.Any, x => x.evaluators.Any(y => y.IsActive == true))
            .ElseIf(x => x.Condition == AuraEvaluatorConditionType.NotAll, x => x.evaluators.Any(y => y.IsActive == false))
            .Else(x => null)
            .To((x, v) => x.IsActive = v);
    }

    public FolderEvaluatorList(
        AuraDependencies sharedContext,
        AuraStateDescriptor descriptor,
        [Dependency("Trggr")]
        IScheduler uiScheduler)
    {
        Log = GetType().PrepareLogger().WithSuffix(() => $"Folder:{FolderId}");
        
        // A folder descriptor must be valid, must carry no aura id and must have IsActive still
        // null; any other descriptor throws.
        if (!descriptor.IsValid)
        {
            throw new ArgumentException($"Invalid descriptor: {descriptor}");
        }
        if (!string.IsNullOrEmpty(descriptor.AuraId))
        {
            throw new ArgumentException($"Aura ID cannot be empty: {descriptor}");
        }

        if (descriptor.IsActive != null)
        {
            throw new ArgumentException($"Aura state cannot be empty {descriptor}");
        }
        
        this.sharedContext = sharedContext;
        this.uiScheduler = uiScheduler;
        FolderId = descriptor.FolderId;
        Condition = descriptor.Condition;
        // Switch drops the watch on the previous folder id, so Folder always follows the current
        // entry in FoldersById.
        this.WhenAnyValue(x => x.FolderId)
            .Select(sharedContext.FoldersById.WatchCurrentValue)
            .Switch()
            .Subscribe(x => Folder = x)
            .AddTo(Anchors);
        
        // The predicate is rebuilt when the folder, its FullPath or the context changes. The
        // FullPath value itself is discarded and serves only as a trigger. CombineLatest emits
        // nothing until all three have produced a value.
        var filter = this.WhenAnyValue(x => x.Folder)
            .CombineLatest(
                this.WhenAnyValue(x => x.Folder).SwitchIfNotDefault(x => x.WhenAnyValue(xx => xx.FullPath)), this.WhenAnyValue(x => x.Context),
                (folder, _, context) => new {folder, context})
            .Select(x => new Func<IAuraViewModel, bool>(auraViewModel => IsRelevant(auraViewModel, x.folder, x.context, descriptor.IsLoaded)));
        
        // Each aura is re-filtered when its FullPath or IsLoaded changes. Matches are wrapped in
        // evaluators, and DisposeMany disposes a wrapper when its aura leaves the list.
        infoProviders = sharedContext.AurasById
            .Connect()
            .RemoveKey()
            .AutoRefreshOnObservableSynchronized(x => x.WhenAnyValue(v => v.FullPath, v => v.IsLoaded))
            .Filter(filter)
            .Transform(WrapIntoEvaluator)
            .DisposeMany()
            .ToSourceListEx()
            .AddTo(Anchors);
        Evaluators = infoProviders;

        // The binder reads this mirrored collection, so it must exist before Attach runs.
        Evaluators.Connect().BindToCollection(out evaluators).Subscribe().AddTo(Anchors);
        Binder.Attach(this).AddTo(Anchors);
    }

    /// <summary>
    /// Only the folder id and condition are written, which matches what the constructor accepts.
    /// </summary>
    protected override AuraStateDescriptor CreateStateDescriptor() => 
        new AuraStateDescriptor
        {
            FolderId = FolderId,
            Condition = Condition
        };
    
    public override IObservableList<IAuraEvaluator> Evaluators { get; }
    
    /// <summary>
    /// Each child gets a descriptor holding only its aura id and inherits this list's context.
    /// </summary>
    private IAuraEvaluator WrapIntoEvaluator(IAuraViewModel x)
    {
        var descriptor = new AuraStateDescriptor() { AuraId = x.Id };
        return new AuraEvaluator(Log, descriptor, sharedContext, uiScheduler)
            .InheritContext(this);
    }
    
    /// <summary>
    /// An aura is excluded when no folder is set or when it is the context aura itself. A null
    /// isLoaded accepts either load state, while true or false keeps only auras whose IsLoaded
    /// matches it.
    /// </summary>
    private static bool IsRelevant(IAuraViewModel auraViewModel, IAuraFolderModel folder, IAuraContext? context, bool? isLoaded)
    {
        if (folder is null)
        {
            return false;
        }

        var isRelevantFolder = auraViewModel.Id != context?.Id;
        if (!isRelevantFolder)
        {
            return false;
        }

        switch (isLoaded)
        {
            case false when auraViewModel.IsLoaded:
            case true when !auraViewModel.IsLoaded:
                return false;
        }

        return PathUtils.IsDirOrSubDir(folder.FullPath, auraViewModel.FullPath);
    }
}
