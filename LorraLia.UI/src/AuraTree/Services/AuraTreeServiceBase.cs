/*
 * Holds the shared state and logic behind a tree of aura and folder view models: the selected
 * item, aura and folder, the two sort settings, and the text filter settings with their commands.
 * Lookups walk every descendant of Root, so they need Root to be set first. For each item,
 * BuildFilterStream watches the filter settings and the item's path and Id, reruns ComputeFilter,
 * and emits only when the visible result flips. ApplySort adds date, name or kind keys to a
 * DynamicData comparer. Subclasses supply the root and node view models through the two abstract
 * factories.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Model;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared.Evaluators;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.Services;

internal abstract partial class AuraTreeServiceBase : DisposableReactiveObject, IEyeTreeViewAdapter
{
    private static readonly PropertyBinder.Binder<AuraTreeServiceBase> Binder = new();
    private static readonly int MinFilterCharsLength;
    private static long idCounter;
    private readonly AuraDependencies auraController;
    private readonly string bookmarkPrefix;
    private readonly ITextMatcher regexTextMatcher;
    private readonly ITextMatcher plainTextMatcher;
    /// <summary>
    /// Keyed by each item's Id, so two items with the same Id take a single slot in the cache.
    /// </summary>
    private readonly SourceCache<AuraTreeItemViewModel, string> treeViewItemsById = new SourceCache<AuraTreeItemViewModel, string>(x => x.Id);
    private readonly IScheduler uiScheduler;
    private FolderTreeItemViewModel root;
    private AuraViewModel selectedAura;
    private IAuraFolderModel selectedFolder;
    private AuraSortType primarySortType;
    private AuraSortType secondarySortType;
    private string filterText;
    private bool filterMatchCase;
    private bool filterIsRegex;
    private AuraTreeItemViewModel selectedItem;
    private int visibleCount;
    private bool keepSelectionInSync;
    private readonly IReadOnlyObservableCollection<AuraTreeItemViewModel> treeViewItems;
    private bool showArchived;
    private bool showUnloaded;
    private bool filterIsOpen;
    protected IFluentLog Log { get; }

    public FolderTreeItemViewModel Root => root;

    public AuraViewModel SelectedAura
    {
        get { return selectedAura; }
        private set { RaiseAndSetIfChanged(ref selectedAura, value); }
    }

    public IAuraFolderModel SelectedFolder
    {
        get { return selectedFolder; }
        private set { RaiseAndSetIfChanged(ref selectedFolder, value); }
    }

    /// <summary>
    /// Turns the item's children into a change set and casts each child to AuraTreeItemViewModel,
    /// which throws for any other child type. It then moves work to uiScheduler and emits a Unit
    /// when a child's Name changes, so a caller can react to renames, for example by sorting again.
    /// </summary>
    private IObservable<Unit> HandlePropertyChanged(ITreeViewItemViewModel item)
    {
        return item.ChildrenList
            .ToObservableChangeSet()
            .Transform(x => (AuraTreeItemViewModel)x)
            .ObserveOn(uiScheduler)
            .WhenPropertyChanged(v => v.Name)
            .ToUnit();
    }

    public AuraSortType PrimarySortType => primarySortType;

    public AuraSortType SecondarySortType
    {
        get { return secondarySortType; }
        set { RaiseAndSetIfChanged(ref secondarySortType, value); }
    }

    public string FilterText => filterText;

    public bool FilterMatchCase
    {
        get { return filterMatchCase; }
        set { RaiseAndSetIfChanged(ref filterMatchCase, value); }
    }

    public bool FilterIsRegex
    {
        get { return filterIsRegex; }
        set { RaiseAndSetIfChanged(ref filterIsRegex, value); }
    }

    public AuraTreeItemViewModel SelectedItem
    {
        get { return selectedItem; }
        set { RaiseAndSetIfChanged(ref selectedItem, value); }
    }

    /// <summary>
    /// Subclasses build the view model for an aura node and for the root folder from a tree node.
    /// </summary>
    protected abstract AuraNodeViewModel CreateNodeViewModel(ITreeNode<IAuraItemModel, string, ITreeViewItemViewModel> node);
    protected abstract FolderTreeItemViewModel CreateRootItem(ITreeNode<IAuraItemModel, string, ITreeViewItemViewModel> node);

    public int VisibleCount
    {
        get { return visibleCount; }
        private set { RaiseAndSetIfChanged(ref visibleCount, value); }
    }

    public bool KeepSelectionInSync => keepSelectionInSync;

    public IObservableCache<AuraTreeItemViewModel, string> TreeViewItemsById => treeViewItemsById;

    public IReadOnlyObservableCollection<AuraTreeItemViewModel> TreeViewItems => treeViewItems;

    public bool ShowArchived => showArchived;

    public bool ShowUnloaded => showUnloaded;

    public bool FilterIsOpen
    {
        get { return filterIsOpen; }
        set { RaiseAndSetIfChanged(ref filterIsOpen, value); }
    }

    public ICommand ClearFilterCommand { get; }

    public ICommand ShowFilterCommand { get; }

    public ICommand ToggleFilterMatchCaseCommand { get; }

    public ICommand ToggleFilterIsRegexCommand { get; }

    /// <summary>
    /// Searches every descendant of Root and compares each node's Value with == against the aura.
    /// SingleOrDefault returns null when nothing matches and throws InvalidOperationException if
    /// two nodes wrap the same aura.
    /// </summary>
    public AuraNodeViewModel FindAuraNode(AuraViewModel aura)
    {
        return Root.FindChildren(x => x is AuraNodeViewModel node && node.Value == aura).Cast<AuraNodeViewModel>()
            .SingleOrDefault();
    }

    /// <summary>
    /// An unknown id throws instead of leaving the current selection as it is. A found node becomes
    /// SelectedItem, which raises a change only when it differs.
    /// </summary>
    public void SelectItemById(string id)
    {
        var node = FindItemById(id);
        if (node == null)
        {
            throw new ArgumentException("Cannot find node using bookmark " + id);
        }

        SelectedItem = node;
    }

    /// <summary>
    /// When several descendants share a path, the first in traversal order wins. It returns null
    /// when none match.
    /// </summary>
    private AuraTreeItemViewModel FindItemByPath(string path)
    {
        return Root.FindChildrenOfType<AuraTreeItemViewModel>()
            .FirstOrDefault(x => x.FullPath == path);
    }

    private AuraTreeItemViewModel FindItemById(string id)
    {
        return Root.FindChildrenOfType<AuraTreeItemViewModel>()
            .FirstOrDefault(x => x.Id == id);
    }

    private void ShowFilter()
    {
        Log.Info(() => string.Empty);
        FilterIsOpen = true;
    }

    /// <summary>
    /// Any of five triggers reruns the filter: text, case flag, regex flag, or the item's FullPath
    /// or Id. Each run picks the regex or plain matcher from the current FilterIsRegex and trims
    /// the text. WithPrevious pairs runs so that Where passes only results whose Value differs from
    /// the last one. For example, if "abc" already hides an item, turning on match case gives false
    /// again and nothing is emitted. The null-conditional reads let a missing earlier result count
    /// as a change.
    /// </summary>
    protected virtual IObservable<AnnotatedBoolean> BuildFilterStream(AuraTreeItemViewModelBase item)
    {
        return Observable.Merge(
                this.WhenAnyValue(x => x.FilterText).Select(_ => StringTable.GetString(12063)),
                this.WhenAnyValue(x => x.FilterMatchCase).Select(_ => StringTable.GetString(12082)),
                this.WhenAnyValue(x => x.FilterIsRegex).Select(_ => StringTable.GetString(12110)),
                item.WhenAnyProperty(x => x.FullPath).Select(_ => StringTable.GetString(12136)),
                item.WhenAnyProperty(x => x.Id).Select(_ => StringTable.GetString(12157)))
            .Select(reason => new
            {
                reason,
                filter = ComputeFilter(FilterIsRegex ? regexTextMatcher : plainTextMatcher, FilterText?.Trim(), FilterMatchCase, item)
            })
            .WithPrevious()
            .Where(x => x.Item2?.filter.Value != x.Item1?.filter.Value)
            .Select(x =>
            {
                // Checking the level first skips the branch and the message lambdas when debug
                // logging is off.
                if (Log.IsDebugEnabled)
                {
                    if (x.Item2.filter.Value)
                    {
                        Log.WithSuffix(item).Debug(() => StringTable.GetString(11842) + x.Item2.filter.Annotation + StringTable.GetString(11865) + x.Item2.reason);
                    }
                    else
                    {
                        Log.WithSuffix(item).Debug(() => StringTable.GetString(11890) + x.Item2.filter.Annotation + StringTable.GetString(11658) + x.Item2.reason);
                    }
                }

                return x.Item2.filter;
            });
    }

    /// <summary>
    /// Checks run in order and the first hit decides. Empty text or an empty path makes the item
    /// visible, so whitespace-only text matches everything after trimming. Next come a match on
    /// FullPath, then a match on Id when the text is long enough, then a match on the model when
    /// the text starts with a special prefix and the item is reactive. Anything else is hidden.
    /// </summary>
    private static AnnotatedBoolean ComputeFilter(ITextMatcher matcher, string text, bool matchCase, AuraTreeItemViewModelBase item)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(item.FullPath))
        {
            return new AnnotatedBoolean(true, StringTable.GetString(10416));
        }

        if (matcher.IsMatch(text, item.FullPath, matchCase))
        {
            return new AnnotatedBoolean(true, StringTable.GetString(10440));
        }

        if (text.Length >= MinFilterCharsLength && matcher.IsMatch(text, item.Id, matchCase))
        {
            return new AnnotatedBoolean(true, StringTable.GetString(10466));
        }

        // Substring(1, ...) drops exactly one leading character before the model match.
        if (text.StartsWith(StringTable.GetString(10485)) && item is ReactiveAuraTreeItemViewModel reactiveItem)
        {
            return IsModelMatch(matcher, text.Substring(1, text.Length - 1), matchCase, reactiveItem.Value.Model);
        }

        return new AnnotatedBoolean(false, StringTable.GetString(10487));
    }

    /// <summary>
    /// The switch tests action, then trigger, then core, so a model that is more than one of these
    /// takes the first name. Any other model type throws.
    /// </summary>
    private static string GetModelName(IAuraModel model)
    {
        return model switch
        {
            IAuraAction action => action.ActionName,
            IAuraTrigger trigger => trigger.TriggerName,
            IAuraCore core => core.Name,
            _ => throw new ArgumentOutOfRangeException(StringTable.GetString(12171), model, StringTable.GetString(12177))
        };
    }

    /// <summary>
    /// A null or empty path and a path not found in the cache both give an empty string rather than
    /// an error.
    /// </summary>
    private static string GetFolderId(IObservableCache<IAuraFolderModel, string> folders, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        var folder = folders.Lookup(path);
        if (!folder.HasValue)
        {
            return string.Empty;
        }

        return folder.Value.Id;
    }

    /// <summary>
    /// AuraViewModel is tested before IAuraFolderModel. Any other item kind throws
    /// NotSupportedException.
    /// </summary>
    private static string GetParentPath(IAuraItemModel model)
    {
        return model switch
        {
            AuraViewModel aura => GetDirectory(aura.FullPath),
            IAuraFolderModel folder => GetDirectory(folder.FullPath),
            _ => throw new NotSupportedException($"{StringTable.GetString(12196)}{model}{StringTable.GetString(12215)}")
        };
    }

    /// <summary>
    /// A null path is treated as empty. A null result, such as for an empty or root path, becomes
    /// an empty string, so a top-level item like "Aura" has the parent "".
    /// </summary>
    private static string GetDirectory(string path)
    {
        var directory = Path.GetDirectoryName(path ?? string.Empty);
        return string.IsNullOrEmpty(directory) ? string.Empty : directory;
    }

    /// <summary>
    /// Each call appends a tie-break with ThenBy, so the order of calls sets priority: keys added
    /// first decide before later ones. An undefined enum value throws.
    /// </summary>
    private static void ApplySort(SortExpressionComparer<ITreeViewItemViewModel> comparer, AuraSortType sortType)
    {
        switch (sortType)
        {
            case AuraSortType.ByDateAsc:
                comparer.ThenByAscending(GetCreatedAt);
                break;
            case AuraSortType.ByDateDesc:
                comparer.ThenByDescending(GetCreatedAt);
                break;
            case AuraSortType.ByNameAsc:
                comparer.ThenByAscending(GetItemName);
                break;
            case AuraSortType.ByNameDesc:
                comparer.ThenByDescending(GetItemName);
                break;
            case AuraSortType.ByItemTypeAsc:
                comparer.ThenByAscending(GetDirectoryRank);
                break;
            case AuraSortType.ByItemTypeDesc:
                comparer.ThenByDescending(GetDirectoryRank);
                break;
            default: throw new ArgumentOutOfRangeException(StringTable.GetString(12233), sortType, null);
        }
    }

    /// <summary>
    /// Logs both values of the pair after dumping each one.
    /// </summary>
    private void LogChange((string, string) change)
    {
        Log.Info(StringTable.GetString(12242) + change.Item1.Dump() + StringTable.GetString(12268) + change.Item2.Dump());
    }

    private void ToggleFilterMatchCase()
    {
        FilterMatchCase = !FilterMatchCase;
    }

    private void ToggleFilterIsRegex()
    {
        FilterIsRegex = !FilterIsRegex;
    }

    private void LogShowFilter()
    {
        Log.Debug(() => string.Empty);
    }

    /// <summary>
    /// Directories rank 1 and other items rank 0, so ascending order puts non-directory items
    /// before folders.
    /// </summary>
    internal static IComparable GetDirectoryRank(ITreeViewItemViewModel x)
    {
        return x is IDirectoryTreeViewItemViewModel ? 1 : 0;
    }

    /// <summary>
    /// Items that are not AuraTreeItemViewModel use DateTime.MinValue, so they sort first when
    /// ascending and last when descending.
    /// </summary>
    internal static IComparable GetCreatedAt(ITreeViewItemViewModel x)
    {
        return (x as AuraTreeItemViewModel)?.CreatedAt ?? DateTime.MinValue;
    }

    /// <summary>
    /// Items with no name get an empty string, which compares below any non-empty name in ascending
    /// order.
    /// </summary>
    internal static IComparable GetItemName(ITreeViewItemViewModel x)
    {
        return x is AuraTreeItemViewModel item ? item.Name : string.Empty;
    }
}
