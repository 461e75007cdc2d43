/*
 * Builds a tree of auras and folders from a root folder so the user can pick auras for a list
 * evaluator, hiding entries that evaluator does not allow. OpenCommand stores the given evaluator
 * in ItemsSource and then sets IsOpen, and each distinct ItemsSource change is logged. Each node's
 * visibility stream combines the base filter with a check rerun whenever the evaluator's
 * AllowSelfLink or Context changes. When self-links are off, that check hides the node whose Id
 * matches the evaluator's context.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.AuraListEvaluator
{
    internal sealed class AuraListTreeViewAdapter : AuraTreeAdapterBase, IAuraListEvaluatorViewModel
    {
        private static readonly PropertyBinder.Binder<AuraListTreeViewAdapter> Binder = new();
        private readonly IFactory<AuraListSelectorAuraTreeItemViewModel, IAuraListEvaluatorViewModel, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>>
            auraTreeItemViewModelFactory;
        private readonly IFactory<AuraListSelectorFolderTreeItemViewModel, IAuraListEvaluatorViewModel, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>>
            auraFolderTreeItemViewModelFactory;
        
        public AuraListTreeViewAdapter(
            IAuraFolderModel rootFolder, 
            IFactory<AuraListSelectorAuraTreeItemViewModel, IAuraListEvaluatorViewModel, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>> auraTreeItemViewModelFactory, 
            IFactory<AuraListSelectorFolderTreeItemViewModel, IAuraListEvaluatorViewModel, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>> auraFolderTreeItemViewModelFactory, 
            IEyeAuraWorkspace workspace, 
            [Unity.Dependency("UISchedulerIfNotOnUIThread")] IScheduler uiScheduler) : 
            base(workspace, uiScheduler)
        {
            // The factories are assigned before InitializeRoot, so the wrapper overrides below
            // already have them if root setup calls them.
            this.auraTreeItemViewModelFactory = auraTreeItemViewModelFactory;
            this.auraFolderTreeItemViewModelFactory = auraFolderTreeItemViewModelFactory;

            // Registering the root folder in Anchors ties its disposal to this adapter, and the
            // same instance becomes the tree root.
            InitializeRoot(rootFolder.AddTo(Anchors));

            this.ShowArchived = false;

            // WithPrevious pairs each value with the one before it. With a null initial source,
            // the first pair (null, null) is dropped, and opening on evaluator A then logs (null,
            // A).
            this.WhenAnyValue(x => x.ItemsSource)
                .WithPrevious()
                .Where(x => x.Previous != x.Current)
                .Subscribe(HandleItemsSourceChange)
                .AddTo(Anchors);
            
            // The editors' views open the selector on the linked auras of a trigger.
            OpenCommand = CommandWrapper.Create<IAuraListStateEvaluator>(x =>
            {
                // ItemsSource is set before IsOpen, so node filters are re-evaluated against the
                // new evaluator before the open flag changes.
                ItemsSource = x;
                IsOpen = true;
            }).AddTo(Anchors);

            Binder.Attach(this).AddTo(Anchors);
        }

        public CommandWrapper OpenCommand { get; }

        private bool isOpen;

        public bool IsOpen
        {
            get => isOpen;
            set
            {
                // The equality guard skips redundant change notifications when the value is
                // unchanged.
                if (isOpen == value)
                {
                    return;
                }
                
                isOpen = value;
                RaisePropertyChanged(nameof(IsOpen));
            }
        }

        private IAuraListStateEvaluator itemsSource;

        public IAuraListStateEvaluator ItemsSource
        {
            get => itemsSource;
            set
            {
                // The static Equals handles a null on either side, so clearing or first setting
                // the source does not throw.
                if (Equals(itemsSource, value))
                {
                    return;
                }

                itemsSource = value;
                RaisePropertyChanged(nameof(ItemsSource));
            }
        }

        protected override IAuraTreeFolderNode CreateFolderNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> rootFolder)
        {
            return auraFolderTreeItemViewModelFactory.Create(this, rootFolder);
        }

        protected override IAuraTreeAuraNode CreateAuraNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> rootFolder)
        {
            return auraTreeItemViewModelFactory.Create(this, rootFolder);
        }

        /// <summary>
        /// Every case returns true except one: self-links are disallowed and the node's Id equals
        /// the evaluator context's Id. With no source, or a node that is not a
        /// ReactiveAuraTreeItemViewModel, the node passes.
        /// </summary>
        private static AnnotatedBoolean GetForSelectedNode(IAuraListStateEvaluator itemsSource, TreeViewItemViewModelBase treeItemModel)
        {
            if (itemsSource == null)
            {
                return new AnnotatedBoolean(true, "No items source");
            }

            if (treeItemModel is not ReactiveAuraTreeItemViewModel reactiveAuraTreeItemViewModel)
            {
                return new AnnotatedBoolean(true, "Not a reactive AuraTreeViewModel");
            }

            if (itemsSource.AllowSelfLink)
            {
                return new AnnotatedBoolean(true, "Valid");
            }

            if (treeItemModel.Id == itemsSource.Context.Id)
            {
                return new AnnotatedBoolean(false, "Link to self is disabled for this Evaluator");
            }
            
            return new AnnotatedBoolean(true, "Valid");
        }
        
        private IObservable<AnnotatedBoolean> WhenAuraContextIsSet(TreeViewItemViewModelBase treeItemModel)
        {
            // Both merged branches only label why a recheck happened. The result is recomputed
            // from the current ItemsSource property, not from the emitted value.
            return this
                .WhenAnyValue(x => x.ItemsSource)
                .SwitchIfNotDefault(x => x.WhenAnyValue(xx => xx.AllowSelfLink))
                .Select(x => "AllowSelfLink changed")
                .Merge(
                    this
                        .WhenAnyValue(x => x.ItemsSource)
                        .SwitchIfNotDefault(x => x.WhenAnyValue(xx => xx.Context))
                        .Select(x => "Context changed"))
                .Select(x => new FilterReason<string, AnnotatedBoolean>(x, GetForSelectedNode(ItemsSource, treeItemModel)))
                .WithPrevious()
                .Where(x => x.Previous?.filter.Value != x.Current?.filter.Value)
                .Select(data =>
                {
                    // The check keeps the messages from being built when debug logging is off.
                    if (Log.IsDebugEnabled)
                    {
                        var result = data.Current.filter;
                        if (result.Value)
                        {
                            Log.WithSuffix(treeItemModel).Debug(() => $"Node is valid [{result.Annotation}], {data.Current.reason}");
                        }
                        else
                        {
                            Log.WithSuffix(treeItemModel).Debug(() => $"Node is NOT valid [{result.Annotation}], {data.Current.reason}");
                        }
                    }

                    return data.Current.filter;
                });
        }

        protected override IObservable<AnnotatedBoolean> CreateFilterMatchStream(TreeViewItemViewModelBase treeItemModel)
        {
            // CombineLatest emits only after both streams have produced a value. The base filter's
            // result wins when both fail, so its annotation is the one reported.
            return base.CreateFilterMatchStream(treeItemModel)
                .CombineLatest(WhenAuraContextIsSet(treeItemModel))
                .Select(x =>
                {
                    if (!x.Item1.Value)
                    {
                        return x.Item1;
                    }
                    if (!x.Item2.Value)
                    {
                        return x.Item2;
                    }

                    return new AnnotatedBoolean(true, "Passed both evaluators");
                });
        }

        private void HandleItemsSourceChange((IAuraListStateEvaluator previous, IAuraListStateEvaluator current) arg)
        {
            // This runs only for pairs whose references differ, per the filter in the constructor.
            Log.Info($"Changed ItemsSource property from evaluator {arg.previous.Dump()} to {arg.current.Dump()}");
        }
    }
}
