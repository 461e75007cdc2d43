/*
 * A tree node for a view of auras and their folders. It keeps its name, path, filter match,
 * visibility and per-node aura counts in step through one static set of property bindings. Sort
 * order, resort trigger and filter flow down from the parent whenever one is set, and each node
 * recomputes its own visibility from the owning adapter's show-archived and show-unloaded
 * switches. Renaming is a two-step toggle on IsFlipped: the first call opens edit mode, and the
 * second call validates and applies the new name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.Services;
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels;

internal abstract class AuraTreeItemViewModelBase : DisposableReactiveObject, AuraTreeItemViewModel, ITreeViewItemViewModel, IHasId, IHasPath, IHasName
{
    private static readonly IComparer<ITreeViewItemViewModel> SortComparerValue = new SortExpressionComparer<ITreeViewItemViewModel>();
    /// <summary>
    /// Characters a new name may not contain. The set mixes directory, volume and path-list
    /// separators, so '/' is always included whatever the platform.
    /// </summary>
    private static readonly char[] PathSeparators = { System.IO.Path.DirectorySeparatorChar, System.IO.Path.VolumeSeparatorChar, System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.PathSeparator };

    private readonly ObservableAsPropertyHelper<bool> parentIsExpanded;
    private readonly Fallback<string> defaultName;

    protected IFluentLog Log { get; }
    public string DefaultName => defaultName.DefaultValue;

    public string Path { get; [UsedImplicitly] private set; }

    public bool IsLoaded { get; [UsedImplicitly] private set; }

    public bool MatchesFilter { get; [UsedImplicitly] private set; }

    public bool ItemMatchesFilter { get; [UsedImplicitly] private set; }

    public bool ChildMatchesFilter { get; [UsedImplicitly] private set; }

    public AnnotatedBoolean IsExpandable { get; set; }

    public bool IsFlipped { get; set; }

    /// <summary>
    /// The setter raises the change notice itself, which lets the bindings on Name re-run and
    /// rebuild FullPath.
    /// </summary>
    public string Name
    {
        get => defaultName.Value;
        set
        {
            defaultName.SetValue(value);
            RaisePropertyChanged();
        }
    }

    public string FullPath { get; [UsedImplicitly] private set; }

    public bool IsExpanded { get; set; }

    public bool IsSelected { get; [UsedImplicitly] set; }

    public bool IsEditable { get; [UsedImplicitly] private set; }

    public bool CanCreate { get; [UsedImplicitly] private set; }

    public AnnotatedBoolean IsVisible { get; [UsedImplicitly] private set; }

    public bool IsEnabled { get; [UsedImplicitly] private set; }

    public bool ParentIsExpanded => parentIsExpanded.Value;

    public ITreeViewItemViewModel Parent { get; [UsedImplicitly] private set; }

    public IComparer<ITreeViewItemViewModel> SortComparer { get; [UsedImplicitly] set; }

    public Func<ITreeViewItemViewModel, IObservable<Unit>> ResortWhen { get; [UsedImplicitly] private set; }

    public IReadOnlyObservableCollection<ITreeViewItemViewModel> Children { get; }
    public IObservableList<ITreeViewItemViewModel> ChildrenList { get; }

    public string Id { get; }

    public DateTime CreatedAt { get; [UsedImplicitly] set; }

    public CommandWrapper CancelRenameCommand { get; }

    public CommandWrapper RenameCommand { get; }

    public CommandWrapper CollapseAllCommand { get; }
    
    public CommandWrapper ExpandAllCommand { get; }

    public CommandWrapper CloseCommand { get; }
    
    public int AuraCount { get; [UsedImplicitly] private set; }

    public int ArchivedAuraCount { get; protected set; }

    public int LoadedAuraCount { get; protected set; }

    public int ReadyAuraCount { get; [UsedImplicitly] private set; }

    public int UnloadedAuraCount { get; [UsedImplicitly] private set; }

    public int InitializedAuraCount { get; [UsedImplicitly] private set; }

    public int NotInitializedCount { get; [UsedImplicitly] private set; }
    
    public int VisibleCount { get; [UsedImplicitly] private set; }
    
    public bool AllInitialized { get; [UsedImplicitly] private set; }
        
    public bool AllNotInitialized { get; [UsedImplicitly] private set; }
    
    public bool AllArchived { get; [UsedImplicitly] private set; }

    public IEyeTreeViewAdapter Owner { get; [UsedImplicitly] set; }

    public Func<ITreeViewItemViewModel, IObservable<bool>> Filter { get; [UsedImplicitly] set; }

    /// <summary>
    /// The backing tree node, keyed by string id, that carries the aura model for this item.
    /// </summary>
    public ITreeNode<IAuraItemModel, string, ITreeViewItemViewModel> Node { get; }

    /// <summary>
    /// One binder for all instances. The rules are declared once, in the static constructor, and
    /// each target is recomputed when a property its expression reads changes.
    /// </summary>
    private static readonly Binder<AuraTreeItemViewModelBase> Binder = new Binder<AuraTreeItemViewModelBase>();

    static AuraTreeItemViewModelBase()
    {
        // Name, Path and FullPath feed each other. For example, FullPath "Work/Timers" gives Name
        // "Timers" and Path "Work", and Path.Combine then rebuilds "Work" plus "Timers" with the
        // platform separator. The null guards keep a missing value from reaching the Path helpers.
        Binder.Bind(x => System.IO.Path.GetFileName(x.FullPath ?? string.Empty)).To(x => x.Name);
        Binder.Bind(x => System.IO.Path.GetDirectoryName(x.FullPath ?? string.Empty)).To(x => x.Path);
        Binder.Bind(x => System.IO.Path.Combine(x.Path ?? string.Empty, x.Name ?? string.Empty)).To(x => x.FullPath);
        // A node matches if it matches itself or any child matches, so the ancestors of a matching
        // leaf stay matched too.
        Binder.Bind(x => x.Children.Any(ch => ch.MatchesFilter)).To(x => x.ChildMatchesFilter);
        Binder.Bind(x => x.ChildMatchesFilter || x.ItemMatchesFilter).To(x => x.MatchesFilter);
        // These are inherited only while a parent exists; a root keeps whatever was assigned to it
        // directly.
        Binder.BindIf(x => x.Parent != null, x => x.Parent.SortComparer).To(x => x.SortComparer);
        Binder.BindIf(x => x.Parent != null, x => x.Parent.ResortWhen).To(x => x.ResortWhen);
        Binder.BindIf(x => x.Parent != null, x => x.Parent.Filter).To(x => x.Filter);
        // Worked counts: with AuraCount 5, Loaded 3 and Initialized 2, Unloaded is 2 and
        // NotInitialized is 1.
        Binder.Bind(x => x.AuraCount - x.LoadedAuraCount).To(x => x.UnloadedAuraCount);
        Binder.Bind(x => x.LoadedAuraCount - x.InitializedAuraCount).To(x => x.NotInitializedCount);
        Binder.Bind(x => x.AuraCount > 0 && x.LoadedAuraCount == x.InitializedAuraCount).To(x => x.AllInitialized);
        // With Initialized at 0, NotInitialized equals Loaded, so AllNotInitialized turns true.
        // The AuraCount > 0 guard keeps empty nodes from being flagged as all-initialized,
        // all-not-initialized or all-archived.
        Binder.Bind(x => x.AuraCount > 0 && x.LoadedAuraCount == x.NotInitializedCount).To(x => x.AllNotInitialized);
        Binder.Bind(x => x.AuraCount > 0 && x.AuraCount == x.ArchivedAuraCount).To(x => x.AllArchived);
        // GetVisibility reads values the binder cannot track through a method call, so each one it
        // reads is listed as a dependency, including the Owner switches.
        Binder.Bind(x => x.GetVisibility())
            .WithDependency(x => x.MatchesFilter)
            .WithDependency(x => x.Owner)
            .WithDependency(x => x.AllArchived)
            .WithDependency(x => x.AllNotInitialized)
            .WithDependency(x => x.AllInitialized)
            .WithDependency(x => x.Owner.ShowArchived)
            .WithDependency(x => x.Owner.ShowUnloaded)
            .To(x => x.IsVisible);
    }
    
    /// <summary>
    /// The checks run in order and the first hiding reason wins; each result carries a text reason.
    /// A node with no owner stays visible, and the filter is tested only after the archived and
    /// unloaded rules.
    /// </summary>
    private AnnotatedBoolean GetVisibility()
    {
        var owner = Owner;
        if (owner == null)
        {
            return new(true, $"Not initialized");
        }

        var allArchived = AllArchived;
        if (allArchived && !Owner.ShowArchived)
        {
            return new(false, $"{nameof(AllArchived)}: {AllArchived}, {nameof(Owner.ShowArchived)}: {Owner.ShowArchived}");
        }

        if (AllNotInitialized && !Owner.ShowUnloaded)
        {
            return new(false, $"{nameof(AllNotInitialized)}: {AllNotInitialized}, {nameof(Owner.ShowUnloaded)}: {Owner.ShowUnloaded}");
        }

        if (!MatchesFilter)
        {
            return new(false, $"{nameof(MatchesFilter)}: {MatchesFilter}");
        }

        return new(true, "OK");
    }
    
    /// <summary>
    /// This expands this node, then every item that FindChildrenOfType returns as a directory.
    /// Non-directory items are left as they are.
    /// </summary>
    private void ExpandAll()
    {
        IsExpanded = true;
        this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = true);
    }

    private void CollapseDirectory()
    {
        IsExpanded = false;
        this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = false);
    }

    private void CancelRename()
    {
        if (!IsFlipped)
        {
            return;
        }

        IsFlipped = false;
    }

    /// <summary>
    /// When not in edit mode, the call closes any other item's edit mode across the whole tree,
    /// then enters edit mode for this item. When already editing, a blank or unchanged name just
    /// leaves edit mode, and a valid name is applied before the final toggle turns editing off.
    /// </summary>
    private void Rename(string newName)
    {
        // Trimming first means "  Foo " is checked and stored as "Foo", and a null stays null for
        // the blank check.
        newName = newName?.Trim();

        if (IsFlipped)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                CancelRename();
                return;
            }

            if (Name == newName)
            {
                CancelRename();
                return;
            }

            if (Parent != null)
            {
                // The sibling scan also includes this item, but its own unchanged name has already
                // returned above.
                var isNameAlreadyExists = Parent.Children.OfType<AuraTreeItemViewModel>().Any(ch => ch.Name == newName);
                if (isNameAlreadyExists)
                {
                    // A throw here or below leaves IsFlipped set, so the item stays in edit mode.
                    throw new InvalidOperationException($"Item with name {newName} already exists");
                }
            }

            var invalidCharacters = newName.IndexOfAny(PathSeparators);
            if (invalidCharacters >= 0)
            {
                throw new InvalidOperationException($"New name contains invalid characters: {string.Join(" ", PathSeparators.Select(x => x.ToString()))}");
            }

            ProcessRename(newName);
        }
        else
        {
            this.FindRoot().FindChildrenOfType<AuraTreeItemViewModel>().Where(x => x.IsFlipped && !ReferenceEquals(x, this)).ForEach(x => x.IsFlipped = false);
        }
        
        IsFlipped = !IsFlipped;
    }

    /// <summary>
    /// The comparison goes against the stored value rather than the Name getter, so nothing is
    /// logged when the value is unchanged.
    /// </summary>
    private void ProcessRename(string name)
    {
        if (name == defaultName.Value)
        {
            return;
        }

        var oldName = defaultName.Value;
        Log.Debug(() => $"Renaming {this}, old name: {oldName}");
        Name = name;
    }

    /// <summary>
    /// With no trigger, a single immediate signal is returned, so one sort still happens.
    /// </summary>
    private IObservable<Unit> GetResortSignal(Func<ITreeViewItemViewModel, IObservable<Unit>> resortWhen)
    {
        if (resortWhen == null)
        {
            return Observable.Return(Unit.Default);
        }

        return resortWhen(this);
    }

    /// <summary>
    /// With no filter, every item counts as a match.
    /// </summary>
    private IObservable<bool> GetFilterResult(Func<ITreeViewItemViewModel, IObservable<bool>> filter)
    {
        if (filter != null)
        {
            return filter(this);
        }

        return Observable.Return(true);
    }

    private void SetItemMatchesFilter(bool matchesFilter)
    {
        ItemMatchesFilter = matchesFilter;
    }

    /// <summary>
    /// Returns null when given this item, otherwise the item unchanged.
    /// </summary>
    private AuraTreeItemViewModel ExcludeSelf(AuraTreeItemViewModel item)
    {
        return !ReferenceEquals(item, this) ? item : null;
    }

    private void SetParent(AuraTreeItemViewModel parent)
    {
        Parent = parent;
    }

    private void OnDisposed()
    {
        Log.Debug("Disposed");
    }
}
