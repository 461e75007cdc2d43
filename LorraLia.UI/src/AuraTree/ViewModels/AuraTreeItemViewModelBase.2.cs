/*
 * Base view model for nodes of the aura tree. It holds aura counts that derived classes set, and
 * static bindings turn them into unloaded and not-initialized counts, "all" flags and visibility.
 * It keeps an editable name that falls back to a default, and runs in-place renaming through the
 * IsFlipped state. It also tracks whether every ancestor group is expanded, and builds folder-like
 * paths from the names of enclosing groups.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Text;
using System.Windows;
using LorraLia.UI.AuraTree.Services;
using log4net;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels;

internal abstract class AuraTreeItemViewModelBase : TreeViewItemViewModel, INamedAuraTreeItem
{
    /// <summary>
    /// The bindings are declared once, in the static constructor, and each instance starts them
    /// through Binder.Attach in its constructor.
    /// </summary>
    private static readonly Binder<AuraTreeItemViewModelBase> Binder = new();
    private static readonly IFluentLog Log = typeof(AuraTreeItemViewModelBase).PrepareLogger();
    /// <summary>
    /// Path separator characters are banned from names because group names become segments of the
    /// path built by BuildPath.
    /// </summary>
    private static readonly char[] DisallowedSymbols = {Path.DirectorySeparatorChar, Path.VolumeSeparatorChar, Path.AltDirectorySeparatorChar, Path.PathSeparator};

    private readonly ObservableAsPropertyHelper<bool> parentIsExpanded;
    protected readonly Fallback<string> nameFallback;
    private bool allArchived;
    private bool allInitialized;
    private bool allNotInitialized;
    private int archivedAuraCount;
    private int auraCount;
    private DateTime createdAt;
    private int initializedAuraCount;
    private bool isFlipped;
    private int loadedAuraCount;
    private int notInitializedCount;
    private AuraTreeContext owner;
    private int unloadedAuraCount;
    private readonly CommandWrapper cancelRenameCommand;
    private readonly CommandWrapper renameCommand;
    private readonly CommandWrapper collapseAllCommand;
    private readonly CommandWrapper expandAllCommand;

    static AuraTreeItemViewModelBase()
    {
        // With AuraCount 5, LoadedAuraCount 3 and InitializedAuraCount 2, UnloadedAuraCount is 2,
        // NotInitializedCount is 1 and AllInitialized is false.
        Binder.Bind(x => x.AuraCount - x.LoadedAuraCount).To(x => x.UnloadedAuraCount);
        Binder.Bind(x => x.LoadedAuraCount - x.InitializedAuraCount).To(x => x.NotInitializedCount);
        Binder.Bind(x => x.AuraCount > 0 && x.LoadedAuraCount == x.InitializedAuraCount).To(x => x.AllInitialized);
        // This reads the bound NotInitializedCount, so it is true only when InitializedAuraCount
        // is 0 and there is at least one aura. For example, with 3 loaded and 0 initialized, 3 ==
        // 3.
        Binder.Bind(x => x.AuraCount > 0 && x.LoadedAuraCount == x.NotInitializedCount).To(x => x.AllNotInitialized);
        Binder.Bind(x => x.AuraCount > 0 && x.AuraCount == x.ArchivedAuraCount).To(x => x.AllArchived);
        // The item hides only when it has an owner, all of its auras are archived and the owner
        // does not show the archive.
        Binder.Bind(x => x.Owner == default || !x.AllArchived || x.Owner.ShowArchive).To(x => x.IsVisible);
    }
            
    protected AuraTreeItemViewModelBase()
    {
        nameFallback = new Fallback<string>();
        renameCommand = CommandWrapper.Create<string>(Rename);
        cancelRenameCommand = CommandWrapper.Create(CancelRename);
        // The Name setter raises no change notification itself, so Name and DefaultName changes
        // are raised whenever the fallback's values change.
        this
            .RaiseWhenSourceValue(x => x.Name, nameFallback, x => x.Value)
            .AddTo(Anchors);
        this
            .RaiseWhenSourceValue(x => x.DefaultName, nameFallback, x => x.DefaultValue)
            .AddTo(Anchors);
        collapseAllCommand = CommandWrapper.Create(CollapseAll);
        expandAllCommand = CommandWrapper.Create(ExpandAll);
        // Switch drops the old parent's stream when Parent changes. A group parent yields its own
        // IsExpanded ANDed with its ParentIsExpanded, which chains up through every ancestor
        // group. Any other parent, or none, yields true.
        parentIsExpanded = this
            .WhenAnyValue(x => x.Parent)
            .Select(x => x is AuraGroupViewModel parentGroup
                ? parentGroup.WhenAnyValue(y => y.ParentIsExpanded)
                    .CombineLatest(parentGroup.WhenAnyValue(y => y.IsExpanded), (groupParentIsExpanded, groupIsExpanded) => groupParentIsExpanded && groupIsExpanded)
                : Observable.Return(true))
            .Switch()
            .ToProperty(this, x => x.ParentIsExpanded)
            .AddTo(Anchors);
        // Starts the static bindings for this instance; they are disposed together with Anchors.
        Binder.Attach(this).AddTo(Anchors);
    }

    public bool ParentIsExpanded => parentIsExpanded.Value;

    public string DefaultName => nameFallback.DefaultValue;
    public CommandWrapper CancelRenameCommand => cancelRenameCommand;

    public bool AllNotInitialized
    {
        get => allNotInitialized;
        private set => RaiseAndSetIfChanged(ref allNotInitialized, value);
    }

    public int NotInitializedCount
    {
        get => notInitializedCount;
        private set => RaiseAndSetIfChanged(ref notInitializedCount, value);
    }

    public bool AllArchived
    {
        get => allArchived;
        private set => RaiseAndSetIfChanged(ref allArchived, value);
    }

    public bool IsFlipped
    {
        get => isFlipped;
        set => RaiseAndSetIfChanged(ref isFlipped, value);
    }

    public string Name
    {
        get => nameFallback.Value;
        set => nameFallback.SetValue(value);
    }

    public CommandWrapper RenameCommand => renameCommand;
    public CommandWrapper CollapseAllCommand => collapseAllCommand;
    public CommandWrapper ExpandAllCommand => expandAllCommand;

    public int AuraCount
    {
        get => auraCount;
        protected set => RaiseAndSetIfChanged(ref auraCount, value);
    }

    public int ArchivedAuraCount
    {
        get => archivedAuraCount;
        protected set => RaiseAndSetIfChanged(ref archivedAuraCount, value);
    }

    public int LoadedAuraCount
    {
        get => loadedAuraCount;
        protected set => RaiseAndSetIfChanged(ref loadedAuraCount, value);
    }

    public int InitializedAuraCount
    {
        get => initializedAuraCount;
        protected set => RaiseAndSetIfChanged(ref initializedAuraCount, value);
    }

    public bool AllInitialized
    {
        get => allInitialized;
        private set => RaiseAndSetIfChanged(ref allInitialized, value);
    }

    public int UnloadedAuraCount
    {
        get => unloadedAuraCount;
        private set => RaiseAndSetIfChanged(ref unloadedAuraCount, value);
    }

    public DateTime CreatedAt
    {
        get => createdAt;
        set => RaiseAndSetIfChanged(ref createdAt, value);
    }

    public AuraTreeContext Owner
    {
        get => owner;
        set => RaiseAndSetIfChanged(ref owner, value);
    }

    private void ExpandAll()
    {
        IsExpanded = true;
        // Expands this item and every descendant that implements IDirectoryTreeViewItemViewModel.
        this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = true);
    }

    private void CollapseAll()
    {
        IsExpanded = false;
        this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = false);
    }

    /// <summary>
    /// Walks Parent links to the topmost item. An item without a parent is returned as its own
    /// root.
    /// </summary>
    public static ITreeViewItemViewModel FindRoot(ITreeViewItemViewModel item)
    {
        var root = item;
        while (root.Parent != default)
        {
            root = root.Parent;
        }

        return root;
    }

    /// <summary>
    /// Prepends the name of each group from the item up to the root. For groups A containing B
    /// containing an aura, the builder becomes "A\B\", trimmed to "A\B" (shown with a backslash
    /// separator). It returns null when no group is on the chain.
    /// </summary>
    public static string BuildPath(ITreeViewItemViewModel item)
    {
        var pathBuilder = new StringBuilder();
        while (item != default)
        {
            if (item is AuraGroupViewModel group)
            {
                pathBuilder.Insert(0, $"{group.Name}{Path.DirectorySeparatorChar}");
            }
            item = item.Parent;
        }

        var path = pathBuilder.ToString().Trim(Path.DirectorySeparatorChar);
        if (!string.IsNullOrEmpty(path))
        {
            return path;
        }
        return default;
    }

    /// <summary>
    /// Leaves edit mode; it does nothing if the item is not being edited.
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
    /// Acts as a toggle. When the item is not being edited, it closes any other open edit in the
    /// tree and enters edit mode. When it is being edited, it validates the trimmed name, applies
    /// it and leaves edit mode.
    /// </summary>
    private void Rename(string newName)
    {
        newName = newName?.Trim();
        if (IsFlipped)
        {
            // A null, blank or unchanged name is treated as a cancel, not an error.
            if (string.IsNullOrWhiteSpace(newName) || Name == newName)
            {
                CancelRename();
                return;
            }
            // Names must be unique only among siblings of the same runtime type. A throw here, or
            // at the character check, happens before the toggle, so the item stays in edit mode.
            if (Parent != default && Parent.Children.OfType<AuraTreeItemViewModelBase>().Any(x => x.Name == newName && x.GetType() == GetType()))
            {
                throw new InvalidOperationException("Specified name is already in use");
            }

            if (newName.IndexOfAny(DisallowedSymbols) >= 0)
            {
                throw new InvalidOperationException(
                    $"Name must not contain following characters: {DisallowedSymbols.Select(x => x.ToString()).JoinStrings(" ")}");
            }
            ApplyName(newName);
        }
        else
        {
            // Only one item in the whole tree may be in edit mode at a time.
            FindRoot(this).FindChildrenOfType<AuraTreeItemViewModelBase>().Where(x => x.IsFlipped).ForEach(x => x.IsFlipped = false);
        }

        // Reached after applying a name or after entering edit mode, so this flips the state in
        // both branches.
        IsFlipped = !IsFlipped;
    }

    /// <summary>
    /// Skips the update and the log when the name is unchanged. Otherwise it sets the new name and
    /// logs the old and new values.
    /// </summary>
    private void ApplyName(string newName)
    {
        if (newName == nameFallback.Value)
        {
            return;
        }
        var oldName = nameFallback.Value;
        nameFallback.SetValue(newName);
        Log.Debug($"Aura rename:\n\tName {Name}\n\tDefaultName {nameFallback.DefaultValue}\n\tOldName: {oldName}\n\tNewName: {nameFallback.Value}");
    }
}
