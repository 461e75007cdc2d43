/*
 * Presents the workspace's auras and folders as a sorted, filterable tree for a tree view, and
 * tracks which node, aura and folder are selected. A derived class supplies the aura and folder
 * node wrappers and calls InitializeRoot. That call wraps the workspace's top-level items, and
 * each node wraps its own children in turn through Wrap. Every wrapped node is configured with a
 * sort comparer, a filter stream and a resort trigger, and is registered by Id so it can be looked
 * up later. Changes to the sort settings reconfigure every node already built, and changes to the
 * filter settings re-evaluate each node's filter stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared.Evaluators;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.Services
{
    internal abstract partial class AuraTreeAdapterBase : DisposableReactiveObject, IEyeTreeViewAdapter
    {
        private static readonly Binder<AuraTreeAdapterBase> binder;

        /// <summary>
        /// Shortest trimmed filter length for which MatchesFilter also tries the item's Id, after
        /// the full path has failed to match.
        /// </summary>
        private static readonly int minIdMatchLength;

        /// <summary>
        /// Shared by all instances and raised atomically in the constructor, so each adapter gets
        /// its own numbered log suffix.
        /// </summary>
        private static long instanceCounter;

        private readonly IEyeAuraWorkspace workspace;

        private readonly string adapterName;

        private readonly ITextMatcher regexMatcher;

        private readonly ITextMatcher plainMatcher;

        /// <summary>
        /// Every node created by Wrap, keyed by Id; a node with an Id already present replaces the
        /// earlier entry. The root node is never added here.
        /// </summary>
        private readonly SourceCache<IAuraTreeItemMarker, string> treeViewItemsById;

        private readonly IScheduler uiScheduler;

        private readonly IFluentLog log;

        private IAuraTreeFolderNode root;

        private IAuraTreeAura selectedAura;

        private IAuraFolderModel selectedFolder;

        private AuraSortType primarySortType;

        private AuraSortType secondarySortType;

        private string filterText;

        private bool filterMatchCase;

        private bool filterIsRegex;

        private IAuraTreeItemMarker selectedItem;

        private int visibleCount;

        private bool keepSelectionInSync;

        private IReadOnlyObservableCollection<IAuraTreeItemMarker> treeViewItems;

        private bool showArchived;

        private bool showUnloaded;

        private bool filterIsOpen;

        private readonly ICommand clearFilterCommand;

        private readonly ICommand showFilterCommand;

        private readonly ICommand toggleFilterMatchCaseCommand;

        private readonly ICommand toggleFilterIsRegexCommand;

        protected AuraTreeAdapterBase(IEyeAuraWorkspace workspace, IScheduler uiScheduler)
        {
            this.workspace = workspace;
            this.uiScheduler = uiScheduler;
            // Example: the third adapter created in the process gets its type name followed by
            // "#3", and that name is added to every log line it writes.
            adapterName = $"{GetType().Name}#{System.Threading.Interlocked.Increment(ref instanceCounter)}";
            log = GetType().PrepareLogger().WithSuffix(adapterName);
            regexMatcher = new RegexTextMatcher();
            plainMatcher = new PlainTextMatcher();
            treeViewItemsById = new SourceCache<IAuraTreeItemMarker, string>(x => x.Id).AddTo(Anchors);
            keepSelectionInSync = true;
            primarySortType = AuraSortType.ByItemTypeDesc;
            secondarySortType = AuraSortType.ByNameAsc;

            clearFilterCommand = CommandWrapper.Create(() => FilterText = null);
            showFilterCommand = CommandWrapper.Create(ShowFilter);
            toggleFilterMatchCaseCommand = CommandWrapper.Create(ToggleFilterMatchCase);
            toggleFilterIsRegexCommand = CommandWrapper.Create(ToggleFilterIsRegex);

            // Only fires when the text becomes null or empty, which includes the initial empty
            // value and the result of ClearFilterCommand.
            this.WhenAnyValue(x => x.FilterText).Where(string.IsNullOrEmpty).Subscribe(_ => OnFilterReset()).AddTo(Anchors);
            // Selecting a node sets SelectedAura and SelectedFolder to match it. A folder node
            // clears SelectedAura and an aura node clears SelectedFolder, because the cast that
            // fails yields null.
            this.WhenAnyValue(x => x.SelectedItem).Subscribe(x =>
            {
                SelectedAura = (x as IAuraTreeAuraNode)?.Value;
                selectedFolder = (x as IAuraTreeFolderNode)?.Folder;
                // SelectedFolder has no setter, so the backing field is assigned directly and the
                // change is raised by hand.
                RaisePropertyChanged(nameof(SelectedFolder));
                // The tree view selects an item through its IsSelected, and tells the adapter back.
                if (x is TreeViewItemViewModelBase item)
                {
                    item.IsSelected = true;
                }
            }).AddTo(Anchors);
            // Skip(1) ignores the initial emission, because nodes already get the current sort
            // order when they are built. Root is appended because it is not in treeViewItemsById;
            // OfType drops it while it is still null, before InitializeRoot runs.
            this.WhenAnyValue(x => x.PrimarySortType, x => x.SecondarySortType).Skip(1).Subscribe(_ => treeViewItemsById.Items.Append(root).OfType<TreeViewItemViewModelBase>().ForEach(Configure)).AddTo(Anchors);
        }

        /// <summary>
        /// Wraps the workspace's tree (built from the paths of auras and folders) below the given
        /// root folder, which holds the items that have no parent.
        /// </summary>
        protected void InitializeRoot(IAuraFolderModel rootFolder)
        {
            // The root's children are the workspace items with no parent, observed on the UI
            // scheduler. Wrap turns each one into a node, and each node wraps its own children the
            // same way.
            var rootNode = new HierarchyNode<IAuraItemModel, string, ITreeViewItemViewModel>(
                rootFolder,
                workspace.AuraTree.Connect().Filter(x => !x.Parent.HasValue).ObserveOn(uiScheduler).Transform(Wrap).AsObservableCache().AddTo(Anchors));
            root = CreateFolderNodeWrapper(rootNode);
            root.Owner = this;
            Configure(root as TreeViewItemViewModelBase);
            // Only the root's direct children feed TreeViewItems; deeper nodes are reached through
            // each node's own children.
            root.ChildrenList.Connect().Transform(x => (IAuraTreeItemMarker) x).BindToCollection(out treeViewItems).Subscribe().AddTo(Anchors);
            RaisePropertyChanged(nameof(Root));
            RaisePropertyChanged(nameof(TreeViewItems));
        }

        /// <summary>
        /// Builds the node view model for one tree node and passes Wrap along, so children are
        /// wrapped lazily by the same rules. A folder model gets a folder wrapper and any other
        /// item gets an aura wrapper. The node is then owned by this adapter, configured, and
        /// registered by Id.
        /// </summary>
        private ITreeViewItemViewModel Wrap(Node<IAuraItemModel, string> node)
        {
            var treeNode = new TreeNodeViewModel<IAuraItemModel, string, ITreeViewItemViewModel>(node, Wrap, uiScheduler);
            IAuraTreeItemMarker item = node.Item is IAuraFolderModel ? CreateFolderNodeWrapper(treeNode) : CreateAuraNodeWrapper(treeNode);
            item.Owner = this;
            Configure(item as TreeViewItemViewModelBase);
            treeViewItemsById.AddOrUpdate(item);
            return item;
        }

        /// <summary>
        /// Gives a node a fresh comparer built from the current sort settings, plus its filter and
        /// resort rules. Nodes that are not TreeViewItemViewModelBase are ignored.
        /// </summary>
        private void Configure(TreeViewItemViewModelBase item)
        {
            if (item == null)
            {
                return;
            }

            // The primary order is applied first and the secondary order breaks ties. With the
            // defaults, GetItemTypeSortKey gives folders 1 and auras 0, so descending order lists
            // folders before auras, and each group is then sorted by name A to Z.
            var comparer = new SortExpressionComparer<ITreeViewItemViewModel>();
            ApplySortOrder(comparer, PrimarySortType);
            ApplySortOrder(comparer, SecondarySortType);
            // The node is filtered by its own stream, which re-evaluates the match whenever the
            // filter settings or the node's path or Id change.
            item.Filter = x => CreateFilterMatchStream((TreeViewItemViewModelBase) x).Select(y => y.Value);
            item.ResortWhen = WhenChildrenNameChanged;
            item.SortComparer = comparer;
        }

        protected IFluentLog Log => log;

        public IAuraTreeFolderNode Root => root;

        public IAuraTreeAura SelectedAura
        {
            get => selectedAura;
            private set {
                if (Equals(selectedAura, value))
                {
                    return;
                }

                selectedAura = value;
                RaisePropertyChanged("SelectedAura");
            }
        }

        /// <summary>
        /// Set only by the SelectedItem subscription in the constructor; it is null whenever the
        /// selected node is not a folder.
        /// </summary>
        public IAuraFolderModel SelectedFolder => selectedFolder;

        public AuraSortType PrimarySortType
        {
            get => primarySortType;
            set {
                if (primarySortType == value)
                {
                    return;
                }

                primarySortType = value;
                RaisePropertyChanged("PrimarySortType");
            }
        }

        public AuraSortType SecondarySortType
        {
            get => secondarySortType;
            set {
                if (secondarySortType == value)
                {
                    return;
                }

                secondarySortType = value;
                RaisePropertyChanged("SecondarySortType");
            }
        }

        public string FilterText
        {
            get => filterText;
            set {
                if (filterText == value)
                {
                    return;
                }

                filterText = value;
                RaisePropertyChanged("FilterText");
            }
        }

        public bool FilterMatchCase
        {
            get => filterMatchCase;
            set {
                if (filterMatchCase == value)
                {
                    return;
                }

                filterMatchCase = value;
                RaisePropertyChanged("FilterMatchCase");
            }
        }

        public bool FilterIsRegex
        {
            get => filterIsRegex;
            set {
                if (filterIsRegex == value)
                {
                    return;
                }

                filterIsRegex = value;
                RaisePropertyChanged("FilterIsRegex");
            }
        }

        public IAuraTreeItemMarker SelectedItem
        {
            get => selectedItem;
            set {
                if (Equals(selectedItem, value))
                {
                    return;
                }

                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
            }
        }

        public int VisibleCount => visibleCount;

        public bool KeepSelectionInSync
        {
            get => keepSelectionInSync;
            set {
                if (keepSelectionInSync == value)
                {
                    return;
                }

                keepSelectionInSync = value;
                RaisePropertyChanged("KeepSelectionInSync");
            }
        }

        public IObservableCache<IAuraTreeItemMarker, string> TreeViewItemsById => treeViewItemsById;

        public IReadOnlyObservableCollection<IAuraTreeItemMarker> TreeViewItems => treeViewItems;

        public bool ShowArchived
        {
            get => showArchived;
            set {
                if (showArchived == value)
                {
                    return;
                }

                showArchived = value;
                RaisePropertyChanged("ShowArchived");
            }
        }

        public bool ShowUnloaded
        {
            get => showUnloaded;
            set {
                if (showUnloaded == value)
                {
                    return;
                }

                showUnloaded = value;
                RaisePropertyChanged("ShowUnloaded");
            }
        }

        public bool FilterIsOpen
        {
            get => filterIsOpen;
            set {
                if (filterIsOpen == value)
                {
                    return;
                }

                filterIsOpen = value;
                RaisePropertyChanged("FilterIsOpen");
            }
        }

        public ICommand ClearFilterCommand => clearFilterCommand;

        public ICommand ShowFilterCommand => showFilterCommand;

        public ICommand ToggleFilterMatchCaseCommand => toggleFilterMatchCaseCommand;

        public ICommand ToggleFilterIsRegexCommand => toggleFilterIsRegexCommand;

        protected abstract IAuraTreeAuraNode CreateAuraNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node);

        protected abstract IAuraTreeFolderNode CreateFolderNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node);

        public Task<IAuraTreeFolderNode> FindTreeItemAsync(string itemId)
        {
            return LoadFolderNodeAsync(itemId);
        }

        /// <summary>
        /// Compares aura references. Returns null when no node wraps the aura and throws if more
        /// than one does.
        /// </summary>
        public IAuraTreeAuraNode GetTreeNodeFor(IAuraTreeAura aura)
        {
            return Root.FindChildren(x => x is IAuraTreeAuraNode node && node.Value == aura).Cast<IAuraTreeAuraNode>().SingleOrDefault();
        }

        /// <summary>
        /// Throws ArgumentException when no node under Root has the Id, so callers must pass an Id
        /// that is already in the tree.
        /// </summary>
        public void SelectItemById(string id)
        {
            IAuraTreeItemMarker item = FindItemById(id);
            if (item == null)
            {
                throw new ArgumentException(StringResources.hufltysusq(26167) + id);
            }

            SelectedItem = item;
        }

        private IAuraTreeItemMarker FindItemByFullPath(string fullPath)
        {
            return Root.FindChildrenOfType<IAuraTreeItemMarker>().FirstOrDefault(x => x.FullPath == fullPath);
        }

        private IAuraTreeItemMarker FindItemById(string id)
        {
            return Root.FindChildrenOfType<IAuraTreeItemMarker>().FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Only opens the filter; it never clears or changes FilterText.
        /// </summary>
        private void ShowFilter()
        {
            Log.Info(() => StringResources.hufltysusq(38941));
            FilterIsOpen = true;
        }

        /// <summary>
        /// Any of the five sources, whether the filter text, case flag, regex flag, node path or
        /// node Id, triggers a new evaluation. Each source is tagged with a reason string that
        /// appears only in debug logs. The evaluation reads the adapter's current properties, not
        /// the emitted value, so the regex or plain matcher, the trimmed text and the case flag
        /// always agree.
        /// </summary>
        protected virtual IObservable<AnnotatedBoolean> CreateFilterMatchStream(TreeViewItemViewModelBase treeItem)
        {
            return new IObservable<string>[5]
            {
                this.WhenAnyValue(x => x.FilterText).Select(_ => StringResources.hufltysusq(38926)),
                this.WhenAnyValue(x => x.FilterMatchCase).Select(_ => StringResources.hufltysusq(38971)),
                this.WhenAnyValue(x => x.FilterIsRegex).Select(_ => StringResources.hufltysusq(39391)),
                treeItem.WhenAnyProperty(x => x.FullPath).Select(_ => StringResources.hufltysusq(39365)),
                treeItem.WhenAnyProperty(x => x.Id).Select(_ => StringResources.hufltysusq(39408))
            }.Merge().Select(new Func<string, FilterReason<string, AnnotatedBoolean>>(delegate(string reason)
            {
                string item = reason;
                ITextMatcher textMatcher = (FilterIsRegex ? regexMatcher : plainMatcher);
                string text = FilterText;
                // Trimming means a filter made only of spaces becomes empty, and MatchesFilter
                // then shows every node.
                return new FilterReason<string, AnnotatedBoolean>(item, MatchesFilter(textMatcher, text?.Trim(), FilterMatchCase, treeItem));
            })).WithPrevious().Where(((FilterReason<string, AnnotatedBoolean> Previous, FilterReason<string, AnnotatedBoolean> Current) x) => (bool?)x.Current?.filter.Value != x.Previous?.filter.Value)
                .Select(new Func<(FilterReason<string, AnnotatedBoolean> Previous, FilterReason<string, AnnotatedBoolean> Current), AnnotatedBoolean>(delegate((FilterReason<string, AnnotatedBoolean> Previous, FilterReason<string, AnnotatedBoolean> Current) x)
                {
                    // The check is done up front so that nothing is built for the debug message
                    // when debug logging is off.
                    bool flag = Log.IsDebugEnabled;
                    if (flag)
                    {
                        if (x.Current.filter.Value)
                        {
                            Log.WithSuffix(treeItem).Debug(() => StringResources.hufltysusq(39211) + x.Current.filter.Annotation + StringResources.hufltysusq(39636) + x.Current.reason);
                        }
                        else
                        {
                            Log.WithSuffix(treeItem).Debug(() => StringResources.hufltysusq(39675) + x.Current.filter.Annotation + StringResources.hufltysusq(39651) + x.Current.reason);
                        }
                    }
                    return x.Current.filter;
                }));
        }

        /// <summary>
        /// Checks run in a fixed order and the first success wins. An empty filter or empty path
        /// shows the node. Next comes a match on the full path, then a match on the Id once the
        /// filter is long enough, then, for aura nodes only, a prefixed search of the aura's inner
        /// models. Anything else hides the node.
        /// </summary>
        private static AnnotatedBoolean MatchesFilter(ITextMatcher matcher, string filter, bool matchCase, TreeViewItemViewModelBase item)
        {
            if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(item.FullPath))
            {
                return new AnnotatedBoolean(true, StringResources.hufltysusq(26557));
            }

            if (matcher.IsMatch(filter, item.FullPath, matchCase))
            {
                return new AnnotatedBoolean(true, StringResources.hufltysusq(26533));
            }

            // Example: when the filter is shorter than minIdMatchLength, a node whose Id contains
            // the filter but whose path does not is still hidden, unless the prefix rule below
            // matches.
            if (filter.Length >= minIdMatchLength && matcher.IsMatch(filter, item.Id, matchCase))
            {
                return new AnnotatedBoolean(true, StringResources.hufltysusq(26443));
            }

            // For aura items with this prefix, the prefix is dropped and the rest is
            // matched against the aura model. That result is returned as is, and no later check
            // runs.
            if (filter.StartsWith(StringResources.hufltysusq(26488)) && item is ReactiveAuraTreeItemViewModel aura)
            {
                ITextMatcher auraMatcher = matcher;
                string txt = filter;
                IAuraViewModel value = aura.Value;
                return MatchesAuraModel(auraMatcher, txt.Substring(StringResources.hufltysusq(26488).Length), matchCase, value.Model);
            }

            return new AnnotatedBoolean(false, StringResources.hufltysusq(26486));
        }

        /// <summary>
        /// Matches the filter against the names of the aura's cores, triggers and actions.
        /// </summary>
        private static AnnotatedBoolean MatchesAuraModel(ITextMatcher matcher, string filter, bool matchCase, IAuraContext model)
        {
            // The names are searched in a fixed order: cores, then triggers, then on-enter,
            // while-active and on-exit actions. The first matching name becomes the annotation. A
            // null model or no match yields false.
            var name = model == null
                ? null
                : model.Cores.Items.Cast<IAuraModel>()
                    .Concat(model.Triggers.Items)
                    .Concat(model.OnEnterActions.Items)
                    .Concat(model.WhileActiveActions.Items)
                    .Concat(model.OnExitActions.Items)
                    .Select(GetModelName)
                    .FirstOrDefault(x => matcher.IsMatch(filter, x, matchCase));
            return new AnnotatedBoolean(name != null, name ?? nameof(MatchesAuraModel));
        }

        /// <summary>
        /// Action is tested before trigger, and trigger before core, so a model that implements
        /// more than one gives the first name that applies. Any other model type throws, and the
        /// exception surfaces inside the filter evaluation.
        /// </summary>
        private static string GetModelName(IAuraModel model)
        {
            return model switch
            {
                IAuraAction auraAction => auraAction.ActionName,
                IAuraTrigger auraTrigger => auraTrigger.TriggerName,
                Shared.Model.IAuraCore auraCore => auraCore.Name,
                _ => throw new ArgumentOutOfRangeException(StringResources.hufltysusq(39138), model, StringResources.hufltysusq(39068))
            };
        }

        private static string GetFolderId(IObservableCache<IAuraFolderModel, string> folders, string folderId)
        {
            if (string.IsNullOrEmpty(folderId))
            {
                return string.Empty;
            }

            Optional<IAuraFolderModel> optional = folders.Lookup(folderId);
            if (!optional.HasValue)
            {
                return string.Empty;
            }

            return optional.Value.Id;
        }

        private static string GetParentPath(IAuraItemModel itemModel)
        {
            string text;
            switch (itemModel)
            {
                case IAuraTreeAura aura:
                    return GetDirectory(aura.FullPath);
                case IAuraFolderModel auraFolderModel:
                    text = GetDirectory(auraFolderModel.FullPath);
                    break;
                default:
                    {
                        throw new NotSupportedException($"{StringResources.hufltysusq(39049)}{new ValueHolder<IAuraItemModel>(itemModel)}{StringResources.hufltysusq(39095)}");
                    }
            }

            return text;
        }

        private static string GetDirectory(string path)
        {
            string text = path ?? string.Empty;
            string directoryName = Path.GetDirectoryName(text);
            if (string.IsNullOrEmpty(directoryName))
            {
                return string.Empty;
            }

            return directoryName;
        }

        /// <summary>
        /// Each call adds one more level to the comparer, so the order of calls sets the precedence
        /// of the keys. A value outside the six known sort types throws.
        /// </summary>
        private static void ApplySortOrder(SortExpressionComparer<ITreeViewItemViewModel> comparer, AuraSortType sortType)
        {
            switch (sortType)
            {
                case AuraSortType.ByDateAsc:
                    comparer.ThenByAscending(GetCreatedAtSortKey);
                    break;
                case AuraSortType.ByDateDesc:
                    comparer.ThenByDescending(GetCreatedAtSortKey);
                    break;
                case AuraSortType.ByNameAsc:
                    comparer.ThenByAscending(GetNameSortKey);
                    break;
                case AuraSortType.ByNameDesc:
                    comparer.ThenByDescending(GetNameSortKey);
                    break;
                case AuraSortType.ByItemTypeAsc:
                    comparer.ThenByAscending(GetItemTypeSortKey);
                    break;
                case AuraSortType.ByItemTypeDesc:
                    comparer.ThenByDescending(GetItemTypeSortKey);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(StringResources.hufltysusq(39076), sortType, null);
            }
        }

        private void LogPathChange((string previous, string current) paths)
        {
            Log.Info(StringResources.hufltysusq(39003) + paths.Item1.Dump() + StringResources.hufltysusq(38977) + paths.Item2.Dump());
        }

        private void ToggleFilterMatchCase()
        {
            FilterMatchCase = !FilterMatchCase;
        }

        private void ToggleFilterIsRegex()
        {
            FilterIsRegex = !FilterIsRegex;
        }

        private void OnFilterReset()
        {
            Log.Debug(() => StringResources.hufltysusq(39022));
        }

        /// <summary>
        /// Re-sorts a parent whenever the Name of any of its children changes, because a rename can
        /// move a node when sorting is by name. Changes are observed on the UI scheduler.
        /// </summary>
        private IObservable<Unit> WhenChildrenNameChanged(ITreeViewItemViewModel parent)
        {
            return parent.ChildrenList.Connect().Transform(x => (IAuraTreeItemMarker)x).ObserveOn(uiScheduler)
                .WhenPropertyChanged(x => x.Name)
                .ToUnit();
        }

        /// <summary>
        /// The argument is handed to the workspace as a path. After the folder loads, Root's
        /// descendants are searched for a node wrapping that exact folder instance, and First
        /// throws if there is none.
        /// </summary>
        private async Task<IAuraTreeFolderNode> LoadFolderNodeAsync(string path)
        {
            IAuraFolderModel folder = await workspace.LoadFolderAsync(path);
            return Root.FindChildrenOfType<IAuraTreeFolderNode>().First(x => x.Folder == folder);
        }

        /// <summary>
        /// Returns 1 for directory-like nodes and 0 for any other node, so ascending order lists
        /// auras first and descending order lists folders first.
        /// </summary>
        internal static IComparable GetItemTypeSortKey(ITreeViewItemViewModel item)
        {
            if (!(item is IDirectoryTreeViewItemViewModel))
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Nodes that are not aura tree items get DateTime.MinValue, so they come first in
        /// ascending date order and last in descending date order.
        /// </summary>
        internal static IComparable GetCreatedAtSortKey(ITreeViewItemViewModel item)
        {
            if (!(item is IAuraTreeItemMarker treeItem))
            {
                return DateTime.MinValue;
            }

            return treeItem.CreatedAt;
        }

        /// <summary>
        /// Nodes that are not aura tree items sort as an empty name, which places them before any
        /// named node in ascending order.
        /// </summary>
        internal static IComparable GetNameSortKey(ITreeViewItemViewModel item)
        {
            if (!(item is IAuraTreeItemMarker treeItem))
            {
                return string.Empty;
            }

            return treeItem.Name;
        }
    }
}
