/*
 * A base view model for one node of the aura tree keeps a node's name, directory path and full
 * path in sync, and derives filtering, visibility and aura counts from its own state, its parent
 * and its children. The static Binder wires these derived properties once per type and is attached
 * to each instance at the end of its constructor. The constructor turns the node's child cache
 * into a sorted observable collection and makes every added child point back to this node as its
 * parent. Sort rules, resort triggers and the filter flow downward from parent to child, while
 * filter matches flow upward through MatchesFilter. Rename is a two-step toggle: the first call
 * puts the item in edit mode, and the second call checks the proposed name and commits it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;
using SharpCompress.Common;

namespace LorraLia.UI.AuraTree.ViewModels;

/// <summary>
/// Subscriptions and bindings are added to Anchors, so disposing the item stops them and logs
/// cleanup last.
/// </summary>
internal abstract class TreeViewItemViewModelBase : DisposableReactiveObject, IAuraTreeItemMarker, IHasPath
{
    /// <summary>
    /// One shared binder holds the property rules declared in the static constructor and is
    /// attached to each instance.
    /// </summary>
    private static readonly Binder<TreeViewItemViewModelBase> Binder = new();

    /// <summary>
    /// Has no sort expressions; it is only used until a parent supplies its own comparer.
    /// </summary>
    private static readonly IComparer<ITreeViewItemViewModel> EmptySortComparer = new SortExpressionComparer<ITreeViewItemViewModel>();

    /// <summary>
    /// Rename rejects any name that contains one of these, because such a name would change the
    /// path structure rather than a single segment. Volume and path-list separators are included as
    /// well.
    /// </summary>
    private static readonly char[] PathSeparatorChars =
    {
        System.IO.Path.DirectorySeparatorChar,
        System.IO.Path.VolumeSeparatorChar,
        System.IO.Path.AltDirectorySeparatorChar,
        System.IO.Path.PathSeparator
    };

    private readonly ObservableAsPropertyHelper<bool> parentIsExpanded;
    /// <summary>
    /// The predicate accepts only non-empty strings; the fallback's default is exposed as
    /// DefaultName.
    /// </summary>
    private readonly Fallback<string> name;
    private bool isSelected;

    static TreeViewItemViewModelBase()
    {
        // These three rules feed each other: a FullPath of "a/b/c" yields Name "c" and Path "a/b",
        // and renaming Name to "d" rebuilds FullPath from Path and the new name.
        Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty)).To(x => x.Name);
        Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty)).To(x => x.Path);
        Binder.Bind(x => System.IO.Path.Combine(x.Path ?? string.Empty, x.Name ?? string.Empty)).To(x => x.FullPath);

        // A node matches when it matches itself or any child matches, so a folder stays listed
        // while a matching descendant is inside it.
        Binder.Bind(x => x.Children.Any(y => y.MatchesFilter)).To(x => x.ChildMatchesFilter);
        Binder.Bind(x => x.ChildMatchesFilter || x.ItemMatchesFilter).To(x => x.MatchesFilter);

        // Once a parent is set, the parent's comparer, resort trigger and filter replace this
        // node's own values, so a whole subtree shares the settings of its root.
        Binder.BindIf(x => x.Parent != null, x => x.Parent.SortComparer).To(x => x.SortComparer);
        Binder.BindIf(x => x.Parent != null, x => x.Parent.ResortWhen).To(x => x.ResortWhen);
        Binder.BindIf(x => x.Parent != null, x => x.Parent.Filter).To(x => x.Filter);

        // Example: 10 auras, 7 loaded and 5 initialized give 3 unloaded, 2 not initialized, and
        // AllInitialized false.
        Binder.Bind(x => x.AuraCount - x.LoadedAuraCount).To(x => x.UnloadedAuraCount);
        Binder.Bind(x => x.LoadedAuraCount - x.InitializedAuraCount).To(x => x.NotInitializedCount);
        Binder.Bind(x => x.AuraCount > 0 && x.LoadedAuraCount == x.InitializedAuraCount).To(x => x.AllInitialized);
        Binder.Bind(x => x.AuraCount > 0 && x.LoadedAuraCount == x.NotInitializedCount).To(x => x.AllNotInitialized);
        // The AuraCount > 0 guard keeps an empty folder from counting as all archived.
        Binder.Bind(x => x.AuraCount > 0 && x.AuraCount == x.ArchivedAuraCount).To(x => x.AllArchived);

        // The explicit dependencies make IsVisible recompute when these inputs change, including
        // the owner's show flags, which the producer method reads indirectly.
        Binder.Bind(x => x.IsVisibleProducer())
            .WithDependency(x => x.MatchesFilter)
            .WithDependency(x => x.Owner)
            .WithDependency(x => x.AllArchived)
            .WithDependency(x => x.AllNotInitialized)
            .WithDependency(x => x.AllInitialized)
            .WithDependency(x => x.Owner.ShowArchived)
            .WithDependency(x => x.Owner.ShowUnloaded)
            .To(x => x.IsVisible);
    }
    
    protected TreeViewItemViewModelBase(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node)
    {
        Node = node;
        // Id is null when the node carries no item, and then the logger gets a null suffix.
        Id = node.Item?.Id;
        Log = GetType().PrepareLogger().WithSuffix(Id);
        name = new Fallback<string>(x => !string.IsNullOrEmpty(x));

        ChildrenList = node.Children.Connect().RemoveKey().AsObservableList().AddTo(Anchors);
        // Each added child resolves this node as its parent. Sorting re-runs when SortComparer
        // changes, and the current ResortWhen stream is switched in, so only the latest trigger
        // causes resorts.
        ChildrenList.Connect()
            .OnItemAdded(x => (x as TreeViewItemViewModelBase)?.OnParentChanged(((TreeViewItemViewModelBase) x).ResolveParent(this)))
            .Sort(this.WhenAnyValue(x => x.SortComparer), resort: this.WhenAnyValue(x => x.ResortWhen).Select(ResortWhenFun).Switch())
            .BindToCollection(out var children)
            .Subscribe()
            .AddTo(Anchors);
        Children = children;

        // True when the parent is missing or is not a directory. Otherwise it follows the current
        // parent's IsExpanded and resubscribes when Parent changes.
        parentIsExpanded = this.WhenAnyValue(x => x.Parent)
            .Select(x => x is IDirectoryTreeViewItemViewModel parent ? parent.WhenAnyValue(y => y.IsExpanded) : Observable.Return(true))
            .Switch()
            .ToProperty(this, x => x.ParentIsExpanded)
            .AddTo(Anchors);
        // Switch drops the result stream of a replaced filter, so ItemMatchesFilter always
        // reflects only the latest filter applied to this item.
        this.WhenAnyValue(x => x.Filter).Select(FilterFun).Switch().Subscribe(SetItemMatchesFilter).AddTo(Anchors);

        RenameCommand = CommandWrapper.Create<string>(Rename);
        CancelRenameCommand = CommandWrapper.Create(CancelRename);
        ExpandAllCommand = CommandWrapper.Create(ExpandAll);
        CollapseAllCommand = CommandWrapper.Create(CollapseAll);

        Binder.Attach(this).AddTo(Anchors);
        Disposable.Create(LogCleanup).AddTo(Anchors);
    }

    protected IFluentLog Log { get; }

    public string DefaultName => name.DefaultValue;
    
    public string Path { get; private set; }

    public bool IsLoaded { get; protected set; }
    
    public bool MatchesFilter { get; private set; }

    public bool ItemMatchesFilter { get; private set; }

    public bool ChildMatchesFilter { get; private set; }

    public AnnotatedBoolean IsExpandable { get; set; }

    public bool IsFlipped { get; set; }

    public string Name
    {
        get => name.Value;
        set
        {
            // The ordinal comparison skips no-op writes, so the Name change event, and the
            // FullPath rebuild bound to it, fire only on a real change.
            if (string.Equals(Name, value, StringComparison.Ordinal)) return;
            name.SetValue(value);
            RaisePropertyChanged();
        }
    }

    public string FullPath { get; private set; }

    public bool IsExpanded { get; set; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value) return;
            isSelected = value;
            RaisePropertyChanged();
        }
    }

    public bool IsEditable { get; protected set; }

    public bool CanCreate { get; protected set; }

    public AnnotatedBoolean IsVisible { get; private set; }

    public bool IsEnabled { get; protected set; }
    public bool ParentIsExpanded => parentIsExpanded.Value;

    public ITreeViewItemViewModel? Parent { get; private set; }

    public IComparer<ITreeViewItemViewModel> SortComparer { get; set; } = EmptySortComparer;
    
    /// <summary>
    /// The default emits once, which gives a single initial sort with no later resorts.
    /// </summary>
    public Func<ITreeViewItemViewModel, IObservable<Unit>> ResortWhen { get; set; } = _ => Observable.Return(Unit.Default);

    public IReadOnlyObservableCollection<ITreeViewItemViewModel> Children { get; }
    public IObservableList<ITreeViewItemViewModel> ChildrenList { get; } 

    public string Id { get; }
    
    public DateTime CreatedAt { get; set; }
    
    public CommandWrapper CancelRenameCommand { get; }
    public CommandWrapper RenameCommand { get; }
    public CommandWrapper CollapseAllCommand { get; }
    public CommandWrapper ExpandAllCommand { get; }
    public CommandWrapper CloseCommand { get; }
    
    public int AuraCount { get; protected set; }

    public int ArchivedAuraCount { get; protected set; }

    public int LoadedAuraCount { get; protected set; }
    public int ReadyAuraCount { get; protected set; }
    public int UnloadedAuraCount { get; private set; }

    public int InitializedAuraCount { get; protected set; }
    
    public int NotInitializedCount { get; private set; }
    public int VisibleCount { get; protected set; }

    public bool AllInitialized { get; protected set; }
    public bool AllNotInitialized { get; private set; }
    
    public bool AllArchived { get; private set; }

    public IEyeTreeViewAdapter Owner { get; set; }

    /// <summary>
    /// The default accepts every item, so with no filter set, ItemMatchesFilter becomes true.
    /// </summary>
    public Func<ITreeViewItemViewModel, IObservable<bool>> Filter { get; set; } = _ => Observable.Return(true);

    public ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> Node { get; }
    
    /// <summary>
    /// The checks run in order and the first failure decides. With no owner, the item is always
    /// visible. Archived and unloaded states hide it only when the owner's matching Show flag is
    /// off. The filter is checked last. The text attached to each result states the reason.
    /// </summary>
    private AnnotatedBoolean IsVisibleProducer()
    {
        if (Owner == default)
        {
            return new AnnotatedBoolean(true, "Does not require owner");
        }
        if (AllArchived && !Owner.ShowArchived)
        {
            return new AnnotatedBoolean(false, $"All items are archived, while ShowArchived is disabled: {AllArchived} && !{Owner.ShowArchived}");
        }
        if (AllNotInitialized && !Owner.ShowUnloaded)
        {
            return new AnnotatedBoolean(false, $"All items are unloaded while ShowUnloaded is disabled: {AllNotInitialized} && !{Owner.ShowUnloaded}");
        }
        if (!MatchesFilter )
        {
            return new AnnotatedBoolean(false, $"Does not match Filter: {MatchesFilter}");
        }
        return new AnnotatedBoolean(true, "IsVisibleProducer");
    }
    
    /// <summary>
    /// This sets its own flag and the flag of each directory that FindChildrenOfType returns.
    /// CollapseAll mirrors it with false.
    /// </summary>
    private void ExpandAll()
    {
        IsExpanded = true;
        this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = true);
    }

    private void CollapseAll()
    {
        IsExpanded = false;
        this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = false);
    }

    /// <summary>
    /// This leaves edit mode only, without touching Name.
    /// </summary>
    private void CancelRename()
    {
        if (!IsFlipped)
        {
            return;
        }
        IsFlipped = false;
    }

    /// <summary>
    /// When the item is not yet flipped, the call only enters edit mode. When it is flipped, the
    /// call validates the proposed name and commits it. A thrown exception leaves the item in edit
    /// mode with the old name.
    /// </summary>
    private void Rename(string proposedName)
    {
        proposedName = proposedName?.Trim();

        if (IsFlipped)
        {
            // An empty or unchanged name ends editing without a rename. It returns before the
            // final toggle, because CancelRename has already cleared IsFlipped.
            if (string.IsNullOrWhiteSpace(proposedName) || Name == proposedName)
            {
                CancelRename();
                return;
            }

            // Only sibling names are checked, using ordinal comparison. The item itself cannot
            // match here, because an unchanged name was already handled above.
            if (Parent != default && Parent.Children
                    .OfType<IAuraTreeItemMarker>()
                    .Any(x => x.Name == proposedName))
            {
                throw new InvalidOperationException("Can't rename, an item with the same name already exists");
            }

            if (proposedName?.IndexOfAny(PathSeparatorChars) >= 0)
            {
                throw new InvalidOperationException($"New name can't contain path separator characters {PathSeparatorChars.Select(x => x.ToString()).JoinStrings(" or ")}");
            }

            // The name is written through the Fallback, and the node raises Name so that FullPath follows.
            UpdateName(proposedName);
        }
        else
        {
            // Entering edit mode closes any other item in the same tree that is in edit mode, so
            // at most one item is edited at a time.
            this
                .FindRoot()
                .FindChildrenOfType<IAuraTreeItemMarker>()
                .Where(x => x.IsFlipped && !ReferenceEquals(x, this))
                .ForEach(x => x.IsFlipped = false);
        }
        
        // After a successful commit this leaves edit mode. On the entry path it enters edit mode.
        IsFlipped = !IsFlipped;
    }

    /// <summary>
    /// This uses the same fallback write as the Name setter, but it logs the old and new value.
    /// </summary>
    private void UpdateName(string proposedName)
    {
        if (proposedName == name.Value)
        {
            return;
        }
        var previousName = name.Value;
        name.SetValue(proposedName);
        RaisePropertyChanged(nameof(Name));
        Log.Debug(() => $"Changing name automatically according to new rules, previous: {previousName}, current {name.Value}");
    }

    /// <summary>
    /// A null trigger function falls back to a single emission, which gives one sort.
    /// </summary>
    private IObservable<Unit> ResortWhenFun(Func<ITreeViewItemViewModel, IObservable<Unit>> func)
    {
        return func == null ? Observable.Return(Unit.Default) : func(this);
    }
    
    /// <summary>
    /// A null filter function is treated as accepting the item.
    /// </summary>
    private IObservable<bool> FilterFun(Func<ITreeViewItemViewModel, IObservable<bool>> func)
    {
        return func != null ? func(this) : Observable.Return(true);
    }

    private void SetItemMatchesFilter(bool value)
    {
        ItemMatchesFilter = value;
    }

    /// <summary>
    /// This returns null when the candidate is this node, so a node never becomes its own parent.
    /// </summary>
    private IAuraTreeItemMarker? ResolveParent(IAuraTreeItemMarker data)
    {
        if (ReferenceEquals(data, this))
        {
            return default;
        }
        return data;
    }

    private void OnParentChanged(IAuraTreeItemMarker data)
    {
        Parent = data;
    }

    private void LogCleanup()
    {
        Log.Debug("Cleaning up");
    }
}
