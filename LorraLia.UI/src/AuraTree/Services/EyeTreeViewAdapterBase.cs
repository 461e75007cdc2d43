/*
 * Base for an aura tree-view adapter that holds a root tree view model, the current selection, the
 * sort settings and a text filter over tree items. Changes to the filter properties and to each
 * item's path or id go through ObserveFilterResults, which reruns the plain or regex matcher and
 * emits only when an item's match result flips. The lookups walk the Root tree by id, path, aura
 * or folder, so they dereference Root and need it to be assigned first. Static helpers supply sort
 * keys, chain the selected sort onto a comparer and derive parent paths. Subclasses build the node
 * and root view models through the two abstract factories.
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
using LorraLia.Shared.Model;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared;
using PoeShared.Evaluators;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.Services
{
    internal abstract partial class EyeTreeViewAdapterBase : DisposableReactiveObject, IEyeTreeViewAdapter
    {
        private static readonly Binder<EyeTreeViewAdapterBase> Binder = new();
        /// <summary>
        /// Minimum trimmed filter length before IsTreeViewItemMatches tries the filter against an
        /// item's Id as well as its path.
        /// </summary>
        private static readonly int MinIdFilterLength;
        private static long instanceCounter;

        private readonly SharedContextService lorraLiaApi;
        private readonly string selectComparer;
        private readonly ITextMatcher textRegexMatcher;
        private readonly ITextMatcher textMatcher;
        /// <summary>
        /// Keyed by string and exposed as TreeViewItemsById.
        /// </summary>
        private readonly SourceCache<IAuraTreeItem, string> itemsSource;
        private readonly IScheduler uiScheduler;

        private IEyeAuraTreeItemViewModel root;
        private AuraItemViewModel selectedAura;
        private IAuraFolderModel selectedFolder;
        private AuraSortType primarySortType;
        private AuraSortType secondarySortType;
        private string filterText;
        /// <summary>
        /// Both filter flags start off, so the filter starts as a plain, case-insensitive match.
        /// </summary>
        private bool filterMatchCase = false;
        private bool filterIsRegex = false;
        private IAuraTreeItem selectedItem;
        private int visibleCount;
        private bool keepSelectionInSync;
        private readonly IReadOnlyObservableCollection<IAuraTreeItem> items;
        private bool showArchived;
        private bool canShowArchived;
        private bool filterIsOpen;

        /// <summary>
        /// Subclasses turn a tree node into the view model for a single node.
        /// </summary>
        protected abstract AuraNodeViewModel CreateNodeViewModel(AuraTreeNode<IAuraItemModel, string, ITreeViewItemViewModel> node);

        /// <summary>
        /// Subclasses turn a tree node into the view model used as Root.
        /// </summary>
        protected abstract IEyeAuraTreeItemViewModel CreateRootViewModel(AuraTreeNode<IAuraItemModel, string, ITreeViewItemViewModel> node);

        protected IFluentLog Log { get; }

        public IEyeAuraTreeItemViewModel Root
        {
            get => root;
            private set => this.RaiseAndSetIfChanged(ref root, value);
        }

        public AuraItemViewModel SelectedAura
        {
            get => selectedAura;
            private set => this.RaiseAndSetIfChanged(ref selectedAura, value);
        }

        public IAuraFolderModel SelectedFolder => selectedFolder;

        public AuraSortType PrimarySortType
        {
            get => primarySortType;
            set => this.RaiseAndSetIfChanged(ref primarySortType, value);
        }

        public AuraSortType SecondarySortType => secondarySortType;

        public string FilterText
        {
            get => filterText;
            set => this.RaiseAndSetIfChanged(ref filterText, value);
        }

        public bool FilterMatchCase
        {
            get => filterMatchCase;
            set => this.RaiseAndSetIfChanged(ref filterMatchCase, value);

        }

        public bool FilterIsRegex
        {
            get => filterIsRegex;
            set => this.RaiseAndSetIfChanged(ref filterIsRegex, value);
        }

        public IAuraTreeItem SelectedItem
        {
            get => selectedItem;
            set => this.RaiseAndSetIfChanged(ref selectedItem, value);
        }

        public int VisibleCount
        {
            get => visibleCount;
            private set => this.RaiseAndSetIfChanged(ref visibleCount, value);
        }

        public bool KeepSelectionInSync => keepSelectionInSync;

        public IObservableCache<IAuraTreeItem, string> TreeViewItemsById => itemsSource;

        public IReadOnlyObservableCollection<IAuraTreeItem> TreeViewItems => items;

        public bool ShowArchived
        {
            get => showArchived;
            set => this.RaiseAndSetIfChanged(ref showArchived, value);
        }

        public bool ShowUnloaded => canShowArchived;

        public bool FilterIsOpen
        {
            get => filterIsOpen;
            set => this.RaiseAndSetIfChanged(ref filterIsOpen, value);
        }

        public ICommand ClearFilterCommand { get; }

        public ICommand ShowFilterCommand { get; }

        public ICommand ToggleFilterMatchCaseCommand { get; }

        public ICommand ToggleFilterIsRegexCommand { get; }

        public AuraNodeViewModel FindAuraNode(AuraItemViewModel aura)
        {
            // SingleOrDefault returns null when no node wraps the aura and throws when more than
            // one does.
            return Root.FindChildren(x => x is AuraNodeViewModel node && node.Value == aura).Cast<AuraNodeViewModel>().SingleOrDefault();
        }

        public void SelectItemById(string id)
        {
            // An unknown id throws ArgumentException and leaves SelectedItem unchanged.
            var item = FindItemById(id);
            if (item == null)
            {
                throw new ArgumentException($"No item with id {id}");
            }

            SelectedItem = item;
        }

        private IAuraTreeItem FindItemByPath(string path)
        {
            // Exact string comparison; the first match in the order FindChildrenOfType yields
            // wins, and the result is null if nothing matches.
            return Root.FindChildrenOfType<IAuraTreeItem>().FirstOrDefault(x => x.FullPath == path);
        }

        private IAuraTreeItem FindItemById(string id)
        {
            return Root.FindChildrenOfType<IAuraTreeItem>().FirstOrDefault(x => x.Id == id);
        }

        private void ShowFilter()
        {
            Log.Info(() => $@"[{nameof(EyeTreeViewAdapterBase)}] Showing filter");
            // Setting this raises a property change that the view can bind to in order to open the
            // filter.
            FilterIsOpen = true;
        }

        protected virtual IObservable<AnnotatedBoolean> ObserveFilterResults(IEyeAura eyeAura)
        {
            // Each source is mapped to the name of its property, so the log can say what caused a
            // re-evaluation. The match is always recomputed from the adapter's current FilterText,
            // FilterMatchCase and FilterIsRegex, not from the emitted value. WithPrevious with
            // Where drops results equal to the previous one. On the first emission Previous is
            // null, so the null-versus-bool check lets it through. ReactiveUI's WhenAnyValue also
            // emits the current value on subscription.
            return new[]
            {
                this.WhenAnyValue(x => x.FilterText).Select(x => nameof(FilterText)),
                this.WhenAnyValue(x => x.FilterMatchCase).Select(x => nameof(FilterMatchCase)),
                this.WhenAnyValue(x => x.FilterIsRegex).Select(x => nameof(FilterIsRegex)),
                eyeAura.WhenAnyProperty(x => x.FullPath).Select(x => nameof(IEyeAura.FullPath)),
                eyeAura.WhenAnyProperty(x => x.Id).Select(x => nameof(IEyeAura.Id)),
            }
            .Merge()
            .Select(
                reason => new
                {
                    reason,
                    filter = IsTreeViewItemMatches(
                        FilterIsRegex ? textRegexMatcher : textMatcher,
                        FilterText?.Trim(),
                        FilterMatchCase,
                        eyeAura)
                })
            .WithPrevious()
            .Where(x => x.Current?.filter.Value != x.Previous?.filter.Value)
            .Select(
                x =>
                {
                    // The check avoids building a suffixed logger for every flip when debug
                    // logging is off.
                    if (Log.IsDebugEnabled)
                    {
                        if (x.Current.filter.Value)
                        {
                            Log.WithSuffix(eyeAura).Debug(() => $"Filter dropped, new filter: {x.Current.filter.Annotation}, reason: {x.Current.reason}");
                        }
                        else
                        {
                            Log.WithSuffix(eyeAura).Debug(() => $"Filter reset, old filter: {x.Current.filter.Annotation}, reason: {x.Current.reason}");
                        }
                    }

                    return x.Current.filter;
                });
        }

        /// <summary>
        /// Checks run in order and the first hit wins: empty text or empty path, then path, then id
        /// (only if the text is long enough), then the "Type:" prefix. For example, the text
        /// "Type:Click" on a ReactiveAuraTreeItemViewModel passes "Click" to IsAuraModelMatches.
        /// The prefix check is case-sensitive, and any space after the colon stays in the
        /// remainder.
        /// </summary>
        private static AnnotatedBoolean IsTreeViewItemMatches(ITextMatcher matcher, string text, bool isCaseSensitive, IEyeAura eyeAura)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(eyeAura.FullPath))
            {
                return new AnnotatedBoolean(true, @"Empty filter");
            }

            if (matcher.IsMatch(text, eyeAura.FullPath, isCaseSensitive))
            {
                return new AnnotatedBoolean(true, @"Path match");
            }

            if (text.Length >= MinIdFilterLength && matcher.IsMatch(text, eyeAura.Id, isCaseSensitive))
            {
                return new AnnotatedBoolean(true, @"Id match");
            }

            if (text.StartsWith(@"Type:") && eyeAura is ReactiveAuraTreeItemViewModel gui)
            {
                return IsAuraModelMatches(matcher, text.Substring(@"Type:".Length), isCaseSensitive, gui.Value.Model);
            }

            return new AnnotatedBoolean(false, @"Nothing matches filter");
        }

        private static string TryGetType(IAuraModel aura)
        {
            // The first matching pattern wins, so a model that is both an action and a trigger
            // yields ActionName. A model that is none of the three throws
            // ArgumentOutOfRangeException.
            var result = aura switch
            {
                IAuraAction action => action.ActionName,
                IAuraTrigger trigger => trigger.TriggerName,
                IAuraCore properties => properties.Name,
                _ => throw new ArgumentOutOfRangeException(nameof(aura), aura, null),
            };
            return result;
        }

        private static string TryGetGroupId(IObservableCache<IAuraFolderModel, string> lookup, string groupId)
        {
            // Returns an empty string for a null or empty id and for an id missing from the
            // lookup. Otherwise it returns the Id of the folder that was found.
            if (string.IsNullOrEmpty(groupId))
            {
                return string.Empty;
            }

            var folderModel = lookup.Lookup(groupId);
            if (!folderModel.HasValue)
            {
                return string.Empty;
            }

            return folderModel.Value.Id;
        }

        private static string GetParentPath(IAuraItemModel model)
        {
            // Both supported kinds resolve through their FullPath. Any other model throws
            // NotSupportedException.
            if (model is AuraItemViewModel aura)
            {
                return GetDirectoryName(aura.FullPath);
            }
            else if (model is IAuraFolderModel folder)
            {
                return GetDirectoryName(folder.FullPath);
            }

            throw new NotSupportedException($"Model {model} is not supported by this code path, this is probably a bug...");
        }

        private static string GetDirectoryName(string path)
        {
            // Null is first turned into an empty string before it reaches Path.GetDirectoryName.
            if (string.IsNullOrEmpty(path))
            {
                path = string.Empty;
            }

            var result = Path.GetDirectoryName(path);
            // A path with no directory part, such as "A", gives an empty result, so top-level
            // items get string.Empty as their parent.
            if (string.IsNullOrEmpty(result))
            {
                return string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Each call adds one more ThenBy expression to the comparer it is given, so the sort set
        /// up by earlier calls takes precedence. Values of AuraSortType not listed here throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void ApplySort(SortExpressionComparer<ITreeViewItemViewModel> comparer, AuraSortType primarySortType)
        {
            switch (primarySortType)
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
                // Sorting by item type uses the directory key, 1 for directories and 0 otherwise,
                // so ascending order puts non-directory items first.
                case AuraSortType.ByItemTypeAsc:
                    comparer.ThenByAscending(GetDirectorySortKey);
                    break;
                case AuraSortType.ByItemTypeDesc:
                    comparer.ThenByDescending(GetDirectorySortKey);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(primarySortType), primarySortType, null);
            }
        }

        private void TreeItemChanged((string oldValue, string newValue) x)
        {
            // Dump is used so that null or empty paths show up clearly in the log.
            Log.Info($"Tree item path changed: {x.oldValue.Dump()} -> {x.newValue.Dump()}");
        }

        private void ToggleFilterMatchCase()
        {
            FilterMatchCase = !FilterMatchCase;
        }

        private void ToggleFilterIsRegex()
        {
            FilterIsRegex = !FilterIsRegex;
        }

        private void Clear()
        {
            Log.Debug(() => $"Clearing filter");
        }

        private IObservable<Unit> FolderContentsChanged(ITreeViewItemViewModel folder)
        {
            // Every child is cast to IAuraTreeItem, so a child of another type throws
            // InvalidCastException. Changes are moved onto the UI scheduler before Name is
            // watched, and every Name change on any child emits one Unit.
            return folder.ChildrenList
                .ToObservableChangeSet()
                .Transform(x => (IAuraTreeItem) x)
                .ObserveOn(uiScheduler)
                .WhenPropertyChanged(x => x.Name)
                .ToUnit();
        }

        internal static IComparable GetDirectorySortKey(ITreeViewItemViewModel item)
        {
            var type = item is IDirectoryTreeViewItemViewModel ? 1 : 0;
            return type;
        }

        internal static IComparable GetCreatedAtSortKey(ITreeViewItemViewModel item)
        {
            // Items that are not IAuraTreeItem get DateTime.MinValue, so they sort first in
            // ascending date order.
            return item is IAuraTreeItem treeItem ? treeItem.CreatedAt : DateTime.MinValue;
        }

        internal static IComparable GetNameSortKey(ITreeViewItemViewModel item)
        {
            // Items that are not IAuraTreeItem get an empty name, so they sort before named items
            // in ascending order.
            return item is IAuraTreeItem ? item.Name : string.Empty;
        }

        private async Task<IEyeAuraTreeItemViewModel> FindFolderNodeByPath(string path)
        {
            // The folder comes from the shared API and is then matched against each node's Folder.
            // First throws InvalidOperationException if no node holds that folder.
            var folder = await lorraLiaApi.GetFolderByPath(path);
            return Root.FindChildrenOfType<IEyeAuraTreeItemViewModel>().First(x => x.Folder == folder);
        }
    }
}
