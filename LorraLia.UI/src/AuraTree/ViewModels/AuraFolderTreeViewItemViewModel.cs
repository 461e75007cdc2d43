/*
 * Base view model for a folder node in the aura tree: a static Binder derives name and path parts,
 * filter matches, inherited sorting and filtering, aura count summaries and visibility from other
 * properties. Children are kept in a DynamicData SourceList and exposed as a bound read-only
 * collection. Commands expand or collapse the whole subtree, and a flip-edit flow renames an item
 * after checking siblings and reserved characters. Aura counts are set by derived classes, and the
 * binder turns them into the flags that GetIsVisibleAnnotated uses to hide the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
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

namespace LorraLia.UI.AuraTree.ViewModels;

internal abstract partial class AuraFolderTreeViewItemViewModel : DisposableReactiveObject, IAuraTreeItem
{
    /// <summary>
    /// Shared by every instance; the bindings declared in the static constructor are applied per
    /// object through it.
    /// </summary>
    private static readonly Binder<AuraFolderTreeViewItemViewModel> Binder = new();
    private static readonly IComparer<ITreeViewItemViewModel> DefaultSortComparer = new SortExpressionComparer<ITreeViewItemViewModel>();
    /// <summary>
    /// Despite its name, ConfirmFlipEdit rejects any new name containing one of these path
    /// separator characters.
    /// </summary>
    private static readonly char[] CharactersAllowedInName = new[] {System.IO.Path.DirectorySeparatorChar, System.IO.Path.VolumeSeparatorChar, System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.PathSeparator};

    private readonly ObservableAsPropertyHelper<bool> parentIsExpanded;
    /// <summary>
    /// Built with a predicate that accepts only non-blank strings; Name is read through it and
    /// DefaultName comes from its default value.
    /// </summary>
    private readonly Fallback<string> nameFallback;

    static AuraFolderTreeViewItemViewModel()
    {
        // Name, Path and FullPath are bound to each other: a FullPath of a/b/c yields Name c and
        // Path a/b, and changing Name or Path recombines FullPath with Path.Combine. Null parts
        // are replaced by empty strings first.
        Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty)).To(x => x.Name);
        Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty)).To(x => x.Path);
        Binder.Bind(x => System.IO.Path.Combine(x.Path ?? string.Empty, x.Name ?? string.Empty)).To(x => x.FullPath);
        // A folder matches when any child matches or the item itself matches, so a matching
        // descendant keeps every ancestor matched.
        Binder
            .Bind(x => x.Children.Any(y => y.MatchesFilter))
            .To(x => x.ChildMatchesFilter);
        Binder
            .Bind(x => x.ChildMatchesFilter || x.ItemMatchesFilter)
            .To(x => x.MatchesFilter);
        
        // Only items with a parent take the parent's comparer, resort trigger and filter, so
        // settings on the root flow down the tree; a root keeps its own values.
        Binder.BindIf(
                x => x.Parent != null, 
                x => x.Parent.SortComparer)
            .To(x => x.SortComparer);

        Binder.BindIf(
                x => x.Parent != null, 
                x => x.Parent.ResortWhen)
            .To(x => x.ResortWhen);
        
        Binder.BindIf(
                x => x.Parent != null, 
                x => x.Parent.Filter)
            .To(x => x.Filter);

        // Example: AuraCount 5, LoadedAuraCount 3 and InitializedAuraCount 1 give
        // UnloadedAuraCount 2 and NotInitializedCount 2.
        Binder.Bind(x => x.AuraCount - x.LoadedAuraCount).To(x => x.UnloadedAuraCount);
        Binder.Bind(x => x.LoadedAuraCount - x.InitializedAuraCount).To(x => x.NotInitializedCount);

        Binder.Bind(x =>
                x.AuraCount > 0 &&
                x.LoadedAuraCount == x.InitializedAuraCount)
            .To(x => x.AllInitialized);

        // Because NotInitializedCount is LoadedAuraCount minus InitializedAuraCount, this is true
        // only when InitializedAuraCount is 0, e.g. loaded 3 and initialized 0. The AuraCount > 0
        // check keeps empty folders from counting as all-anything.
        Binder.Bind(x =>
                x.AuraCount > 0 &&
                x.LoadedAuraCount == x.NotInitializedCount)
            .To(x => x.AllNotInitialized);
        
        Binder.Bind(x =>
                x.AuraCount > 0 &&
                x.AuraCount == x.ArchivedAuraCount)
            .To(x => x.AllArchived);
        
        // The extra dependencies make the binder recompute visibility when the owner or its Show
        // flags change, not only when the folder's own values do.
        Binder.Bind(x => x.GetIsVisibleAnnotated())
            .WithDependency(x => x.MatchesFilter)
            .WithDependency(x => x.Owner)
            .WithDependency(x => x.AllArchived)
            .WithDependency(x => x.AllNotInitialized)
            .WithDependency(x => x.AllInitialized)
            .WithDependency(x => x.Owner.ShowArchived)
            .WithDependency(x => x.Owner.ShowUnloaded)
            .To(x => x.IsVisible);
    }

    protected AuraFolderTreeViewItemViewModel(
        IEyeTreeViewAdapter owner,
        IClock clock,
        IFluentLog log)
    {
        Log = log ?? throw new ArgumentNullException(nameof(log));
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(owner);

        // Fallback is created before any binding can read Name.
        nameFallback = new Fallback<string>(x => !string.IsNullOrWhiteSpace(x));
        Owner = owner;
        CreatedAt = clock.Now;
        // Both commands set this item's flag and then the flag of every directory descendant found
        // by FindChildrenOfType.
        CollapseAllCommand = CommandWrapper.Create(() =>
        {
            IsExpanded = false;
            this
                .FindChildrenOfType<IDirectoryTreeViewItemViewModel>()
                .ForEach(x => x.IsExpanded = false);
        });

        ExpandAllCommand = CommandWrapper.Create(() =>
        {
            IsExpanded = true;
            this
                .FindChildrenOfType<IDirectoryTreeViewItemViewModel>()
                .ForEach(x => x.IsExpanded = true);
        });
        // Changes to the source list reach Children through this binding; the subscription is
        // added to Anchors so it ends when the item is disposed.
        ChildrenList = new SourceList<ITreeViewItemViewModel>();
        ChildrenList
            .Connect()
            .BindToCollection(out var children)
            .Subscribe()
            .AddTo(Anchors);
        Children = children;
        // A constant stream, so ParentIsExpanded is always true for this class.
        parentIsExpanded = Observable.Return(true).ToProperty(this, x => x.ParentIsExpanded);
        CancelRenameCommand = CommandWrapper.Create(CancelRename);
        RenameCommand = CommandWrapper.Create(Rename);
        CloseCommand = CommandWrapper.Create(Close);
        
        // A fresh GUID string per instance, so two items with the same name still have distinct
        // Ids.
        Id = Guid.NewGuid().ToString();
        Node = new(this);
    }

    protected IFluentLog Log { get; }

    public string DefaultName => nameFallback.DefaultValue;

    public string Path { get; private set; }

    public bool IsLoaded { get; protected set; }

    public bool MatchesFilter
    {
        get;
        private set;
    }

    public bool ItemMatchesFilter
    {
        get;
        private set;
    }

    public bool ChildMatchesFilter
    {
        get;
        private set;
    }

    public AnnotatedBoolean IsExpandable
    {
        get;
        private set;
    }

    public bool IsFlipped
    {
        get;
        set;
    }

    public string Name
    {
        get => nameFallback.Value;
        set
        {
            // Ordinal comparison, so a change of case alone still counts as a new name and raises
            // PropertyChanged.
            if (string.Equals(Name, value, StringComparison.Ordinal))
            {
                return;
            }

            nameFallback.SetValue(value);
            RaisePropertyChanged();
        }
    }

    public string FullPath { get; private set; }

    public bool IsExpanded { get; set; }

    public bool IsSelected { get; set; }

    public bool IsEditable { get; private set; }

    public bool CanCreate { get; private set; }

    public AnnotatedBoolean IsVisible
    {
        get;
        private set;
    }

    public bool IsEnabled
    {
        get;
        set;
    }

    public bool ParentIsExpanded => parentIsExpanded.Value;

    public ITreeViewItemViewModel Parent { get; private set; }

    public IComparer<ITreeViewItemViewModel> SortComparer { get; private set; } = DefaultSortComparer;
    
    public Func<ITreeViewItemViewModel, IObservable<Unit>> ResortWhen { get; set; }
    public IReadOnlyObservableCollection<ITreeViewItemViewModel> Children { get; }
    public IObservableList<ITreeViewItemViewModel> ChildrenList { get; }
    public string Id { get; }
    public DateTime CreatedAt { get; }
    public CommandWrapper CancelRenameCommand { get; }
    public CommandWrapper RenameCommand { get; }
    public CommandWrapper CollapseAllCommand { get; }
    public CommandWrapper ExpandAllCommand { get; }
    public CommandWrapper CloseCommand { get; }

    public int AuraCount { get; protected set; }

    public int ArchivedAuraCount { get; protected set; }

    public int LoadedAuraCount { get; protected set; }

    public int ReadyAuraCount { get; protected set; }

    public int UnloadedAuraCount
    {
        get;
        private set;
    }
    
    public int InitializedAuraCount { get; protected set; }

    public int NotInitializedCount
    {
        get;
        private set;
    }

    public int VisibleCount { get; protected set; }

    public bool AllInitialized
    {
        get;
        protected set;
    }

    public bool AllNotInitialized
    {
        get;
        private set;
    }

    public bool AllArchived
    {
        get;
        private set;
    }

    public IEyeTreeViewAdapter Owner { get; set; }

    public Func<ITreeViewItemViewModel, IObservable<bool>> Filter { get; set; }

    public EyeTreeNode<IAuraItemModel, string, ITreeViewItemViewModel> Node { get; }

    private AnnotatedBoolean GetIsVisibleAnnotated()
    {
        // Checks run in a fixed order, and the first failing rule supplies the reason text: no
        // owner means visible, then archived, then not initialized, then filter.
        if (Owner == null)
            return new(true, "No owner node yet");
        if (AllArchived && !Owner.ShowArchived)
            return new(false, $"All archived {AllArchived}, show archived: {Owner.ShowArchived}");

        if (AllNotInitialized && !Owner.ShowUnloaded)
            return new(false, $"All  unloaded {AllNotInitialized}, show unloaded: {Owner.ShowUnloaded}");
        if (!MatchesFilter)
            return new(false, $"Filter {MatchesFilter}");

        return new(true, "No preconditions are unmet");
    }

    private void CancelFlipEdit()
    {
        if (IsFlipped == false)
        {
            return;
        }

        IsFlipped = false;
    }

    /// <summary>
    /// Acts as a toggle. If the item is not in edit mode, it clears edit mode on every other item
    /// under the root and enters it. If it is in edit mode, it validates newName, applies it and
    /// leaves edit mode.
    /// </summary>
    private void ConfirmFlipEdit(string newName)
    {
        newName = newName?.Trim();
        if (IsFlipped)
        {
            // A blank or unchanged name leaves edit mode without renaming. This also means the
            // sibling check below can never match the item itself.
            if (string.IsNullOrWhiteSpace(newName) || Name == newName)
            {
                CancelFlipEdit();
                return;
            }

            // Sibling names are compared with ==, which is case-sensitive. A throw here or below
            // leaves IsFlipped true, so the edit stays open.
            if (Parent != null && Parent.Children.OfType<IAuraTreeItem>().Any(x => x.Name == newName))
            {
                throw new InvalidOperationException($"Cannot create folder");
            }

            if (newName?.IndexOfAny(CharactersAllowedInName) >= 0)
            {
                throw new InvalidOperationException($"Name cannot contain any of the reserved characters: {CharactersAllowedInName.Select(x => x.ToString()).JoinStrings(", ")}");
            }

            ChangeNameInternal(newName);
        }
        else
        {
            // Only one item in the tree is in edit mode at a time.
            this.FindRoot()
                .FindChildrenOfType<IAuraTreeItem>()
                .Where(x => x.IsFlipped && !ReferenceEquals(x, this))
                .ForEach(x => x.IsFlipped = false);
        }

        // Reached after a successful rename, where it turns edit mode off, or after clearing other
        // items, where it turns it on.
        IsFlipped = !IsFlipped;
    }

    /// <summary>
    /// This sets the value and raises PropertyChanged for Name, so observers of Name, including
    /// the binder, notice the change.
    /// </summary>
    private void ChangeNameInternal(string newName)
    {
        if (newName == nameFallback.Value)
        {
            return;
        }

        var currentName = nameFallback.Value;
        nameFallback.SetValue(newName);
        RaisePropertyChanged(nameof(Name));
        Log.Debug(() => $"Name changed: {currentName} => {Name}");
    }
    
    /// <summary>
    /// With no trigger, a single Unit is emitted, so a resort happens once.
    /// </summary>
    private IObservable<Unit> InvokeResortWhen(Func<ITreeViewItemViewModel, IObservable<Unit>> resortWhen)
    {
        if (resortWhen == null)
        {
            return Observable.Return(Unit.Default);
        }

        return resortWhen(this);
    }

    /// <summary>
    /// With no filter, every item matches.
    /// </summary>
    private IObservable<bool> InvokeFilter(Func<ITreeViewItemViewModel, IObservable<bool>> filter)
    {
        if (filter != null)
        {
            return filter(this);
        }

        return Observable.Return(true);
    }

    private void SetItemMatchesFilter(bool newValue)
    {
        ItemMatchesFilter = newValue;
    }

    /// <summary>
    /// A null comparer falls back to the default SortExpressionComparer, so SortComparer never
    /// becomes null through this path.
    /// </summary>
    private static IComparer<ITreeViewItemViewModel> InvokeSortComparer(IComparer<ITreeViewItemViewModel> sortComparer)
    {
        return sortComparer ?? DefaultSortComparer;
    }
    
    /// <summary>
    /// Items that are not directories count as always expanded; a directory counts only while both
    /// it and its parent are expanded, combined with CombineLatest.
    /// </summary>
    private static IObservable<bool> InvokeExpandCollapseChain(ITreeViewItemViewModel self)
    {
        if (self is not IDirectoryTreeViewItemViewModel directoryFolderTreeViewItemViewModel)
        {
            return Observable.Return(true);
        }
        
        return directoryFolderTreeViewItemViewModel
            .WhenAnyValue(x => x.ParentIsExpanded)
            .CombineLatest(
                directoryFolderTreeViewItemViewModel.WhenAnyValue(x => x.IsExpanded),
                (a, b) => a && b);
    }

    /// <summary>
    /// Returns null when given this item, so an item cannot become its own parent.
    /// </summary>
    private IAuraTreeItem ExcludeSelf(IAuraTreeItem newValue)
    {
        if (!ReferenceEquals(newValue, this))
        {
            return newValue;
        }
            
        return null;
    }

    private void SetParentInternal(IAuraTreeItem newValue)
    {
        Parent = newValue;
    }

    private void CancelRename()
    {
        Log.Debug(nameof(CancelRename));
    }
}
