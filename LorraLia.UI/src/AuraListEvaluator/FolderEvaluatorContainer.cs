/*
 * Keeps an on/off state for a folder of auras by combining the states of all auras under that
 * folder's path. The constructor watches the workspace's folder by id and its path, and watches
 * the aura collection together with each aura's path and loaded flag. From these it keeps a
 * filtered, live list with one child evaluator per matching aura. A static binder then folds the
 * children's IsActive values into this container's IsActive according to Condition. Children are
 * disposed when their aura leaves the list.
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
using ReactiveUI;
using Unity;

namespace LorraLia.UI.AuraListEvaluator
{
    internal sealed class FolderEvaluatorContainer : AuraListEvaluatorBase
    {
        private static readonly PropertyBinder.Binder<FolderEvaluatorContainer> Binder = new PropertyBinder.Binder<FolderEvaluatorContainer>();

        private readonly IEyeAuraWorkspace workspace;
        private readonly IScheduler scheduler;
        private readonly IReadOnlyObservableCollection<IAuraEvaluator> evaluators;
        private readonly ISourceListEx<IAuraEvaluator> evaluatorSource;
        private readonly IFluentLog log;
        private readonly string folderId;

        static FolderEvaluatorContainer()
        {
            // The first branch wins whenever the result is unknown: no condition, no children, or
            // any child still undecided. For example, children [true, false] give false under All,
            // false under None and true under Any.
            Binder
                .BindIf(
                    x => x.Condition == null || x.evaluators.Count == 0 || x.evaluators.Any(y => y.IsActive == null),
                    x => (bool?) null)
                .ElseIf(
                    x => x.Condition == AuraEvaluatorConditionType.All,
                    x => x.evaluators.All(y => y.IsActive == true))
                .ElseIf(
                    x => x.Condition == AuraEvaluatorConditionType.None,
                    x => x.evaluators.All(y => y.IsActive == false))
                .ElseIf(
                    x => x.Condition == AuraEvaluatorConditionType.Any,
                    x => x.evaluators.Any(y => y.IsActive == true))
                .Else(x => (bool?)null)
                .To((x, v) => x.IsActive = v);
        }

        public FolderEvaluatorContainer(
            IEyeAuraWorkspace workspace,
            AuraStateDescriptor descriptor,
            [Dependency("Trggr")] IScheduler scheduler)
        {
            // Requires a valid descriptor whose AuraId is null or empty and whose IsActive has no
            // value; otherwise construction fails with ArgumentException.
            if (!descriptor.IsValid)
                throw new ArgumentException($"Descriptor does not contain any information: {descriptor}");
            if (!string.IsNullOrEmpty(descriptor.AuraId))
                throw new ArgumentException($"Descriptor does not contain Aura ID: {descriptor}");

            if (descriptor.IsActive.HasValue)
                throw new ArgumentException($"Descriptor does not contain value: {descriptor}");

            this.workspace = workspace;
            this.scheduler = scheduler;
            this.log = GetType().PrepareLogger().WithSuffix(() => $"FolderId={FolderId}");
            folderId = descriptor.FolderId;
            Condition = descriptor.Condition;
            
            // Switch drops the watch on the previous folder id, so Folder tracks only the current
            // one.
            this
                .WhenAnyValue(x => x.FolderId)
                .Select(x => workspace.FoldersById.WatchCurrentValue(x))
                .Switch()
                .Subscribe((Folder) => this.Folder = Folder)
                .AddTo(Anchors);

            var folderObservable = this
                .WhenAnyValue(x => x.Folder);
            
            var folderPathObservable = this
                .WhenAnyValue(x => x.Folder)
                .SwitchIfNotDefault(folder => folder.WhenAnyValue(x => x.FullPath));

            var contextObsevable = this
                .WhenAnyValue(x => x.Context);
            
            // The folder path is part of CombineLatest only so that a new filter is emitted when
            // the folder is moved or renamed, even though the path value itself is unused.
            var filter = folderObservable.CombineLatest(folderPathObservable, contextObsevable, (folder, folderPath, context) => new { folder, context })
                .Select(folderAndContext => new Func<IAuraViewModel, bool>(auraViewModel => FilterViewModelIntenral(auraViewModel, folderAndContext.folder, folderAndContext.context, descriptor.IsLoaded)));

            var changeSetObservable = workspace.AurasById.Connect()
                .RemoveKey();

            // Auto-refresh re-runs the filter when an aura's FullPath or IsLoaded changes, so
            // auras moving into or out of the folder are added or dropped. DisposeMany disposes
            // the evaluators of removed auras.
            evaluatorSource = changeSetObservable.AutoRefreshOnObservableSynchronized(x => x.WhenAnyValue(y => y.FullPath, y => y.IsLoaded))
                .Filter(filter)
                .Transform(viewModel => CreateEvaluatorForAuraContainerForAuraViewModel(viewModel))
                .DisposeMany()
                .ToSourceListEx()
                .AddTo(Anchors);

            // The list is mirrored into a read-only collection because the binder reads Count, All
            // and Any from it.
            Evaluators.Connect()
                .BindToCollection(out var evaluators)
                .Subscribe()
                .AddTo(Anchors);

            this.evaluators = evaluators;
            
            // The binding expressions read the evaluators field, so attaching comes after that
            // field is assigned.
            Binder.Attach(this).AddTo(Anchors);
        }

        private IFluentLog Log => log;

        public string FolderId => folderId;
        
        public IAuraFolderModel Folder { get; private set; }
        
        public AuraEvaluatorConditionType? Condition { get; private set; } 
        
        public override IObservableList<IAuraEvaluator> Evaluators => evaluatorSource;

        protected override AuraStateDescriptor CreateStateDescriptor()
        {
            // Only FolderId and Condition are written back to the descriptor.
            return new AuraStateDescriptor {FolderId = FolderId, Condition = Condition};
        }
        
        private IAuraEvaluator CreateEvaluatorForAuraContainerForAuraViewModel(IAuraViewModel viewModel)
        {
            // Each child gets a descriptor that carries only its aura's id.
            var descriptor = new AuraStateDescriptor {AuraId = viewModel.Id};
            return new CyclicAuraEvaluator(Log, descriptor, workspace, scheduler).InheritContext(this);
        }

        private static bool FilterViewModelIntenral(IAuraViewModel viewModel, IAuraFolderModel folder, IAuraContext context, bool? isLoaded)
        {
            if (folder == null)
            {
                return false;
            }

            // Excludes the aura whose id equals the context's id, so an aura's own folder
            // condition cannot include the aura itself.
            var result = viewModel.Id == context?.Id;
            if (result)
            {
                return false;
            }

            // A null isLoaded from the descriptor accepts auras in either loaded state.
            if (isLoaded.HasValue && isLoaded.Value != viewModel.IsLoaded)
            {
                return false;
            }

            return PathUtils.IsDirOrSubDir(folder.FullPath, viewModel.FullPath);
        }
    }
}
