/*
 * A directory node in the aura tree: it sums aura counters from its children, saves and restores
 * its own path, expansion state and creation time through an AuraDirectoryProperties object, and
 * passes archive, restore, load and unload actions down to the aura items beneath it. The counters
 * come from the static Binder rules over eyeChildren. Persistence goes through VisitSave and
 * VisitLoad. Each bulk action walks the subtree and runs the matching command on every aura item
 * whose command can execute at that moment.
 */
using System.Linq;
using System.Reactive.Linq;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;
using LorraLia.Shared;
using System.Collections.ObjectModel;
using JetBrains.Annotations;
using PoeShared.Scaffolding.WPF;
using PropertyBinder;
using ReactiveUI;
using LorraLia.UI.Core.Models;

namespace LorraLia.UI.AuraTree.ViewModels
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class EyeDirectoryTreeViewItemViewModel : AuraTreeItemViewModelBase, IDirectoryPathProvider, IDirectoryTreeViewItemViewModel, IAuraDirectoryItem, IHasAuraProperties<AuraDirectoryProperties>
    {
        /// <summary>
        /// One Binder serves the whole type; its rules are declared once, in the static
        /// constructor.
        /// </summary>
        private static readonly Binder<EyeDirectoryTreeViewItemViewModel> Binder = new();
        private static readonly IFluentLog Log = typeof(EyeDirectoryTreeViewItemViewModel).PrepareLogger();

        private readonly ObservableAsPropertyHelper<string> path;
        private readonly ReadOnlyObservableCollection<IAuraDirectoryItem> eyeChildren;
        private readonly CommandWrapper archiveDirectory;
        private readonly CommandWrapper restoreDirectory;
        private readonly CommandWrapper loadAuras;
        private readonly CommandWrapper unloadAuras;

        static EyeDirectoryTreeViewItemViewModel()
        {
            // Each counter is the sum of the same counter over eyeChildren. For example, two
            // children with AuraCount 3 and 5 give this directory an AuraCount of 8, and an empty
            // child collection gives 0.
            Binder.Bind(x => x.eyeChildren.Sum(x => x.AuraCount)).To(x => x.AuraCount);
            Binder.Bind(x => x.eyeChildren.Sum(x => x.LoadedAuraCount)).To(x => x.LoadedAuraCount);
            Binder.Bind(x => x.eyeChildren.Sum(x => x.InitializedAuraCount)).To(x => x.InitializedAuraCount);
            Binder.Bind(x => x.eyeChildren.Sum(x => x.ArchivedAuraCount)).To(x => x.ArchivedAuraCount);
        }

        public CommandWrapper ArchiveDirectoryCommand => archiveDirectory;

        public CommandWrapper RestoreDirectoryCommand => restoreDirectory;

        public CommandWrapper LoadAurasCommand => loadAuras;

        public CommandWrapper UnloadAurasCommand => unloadAuras;

        /// <summary>
        /// Backed by an observable helper, so it returns whatever value the source last produced.
        /// </summary>
        public string Path => path.Value;

        public override string ToString()
        {
            return $"Dir: {Name}";
        }

        public void VisitSave(AuraDirectoryProperties properties)
        {
            // The full path is saved here, but VisitLoad reads back only its last segment, as
            // Name.
            properties.Path = Path;
            properties.IsExpanded = IsExpanded;
            properties.CreatedAt = CreatedAt;
        }

        public void VisitLoad(AuraDirectoryProperties properties)
        {
            // GetFileName keeps only the last segment: "a/b/c" gives "c", and a path that ends in
            // a separator gives an empty Name.
            Name = System.IO.Path.GetFileName(properties.Path);
            IsExpanded = properties.IsExpanded;
            CreatedAt = properties.CreatedAt;
        }

        private string GetAuraPath(string parentPath)
        {
            // The result depends only on this item, through BuildPath; the parentPath argument
            // does not enter it.
            return AuraTreeItemViewModelBase.BuildPath(this);
        }

        private string OnDirectoryPathChanged(StateChange<string, string> change)
        {
            // Logs the old and new paths, then returns the new one unchanged as the value to keep.
            Log.Debug($"Directory {this} has been moved {change.Previous} : {change.Current}");
            return change.Current;
        }

        /// <summary>
        /// Searches the subtree for IAuraTreeItem nodes and unwraps each one to its Value before
        /// running its command.
        /// </summary>
        private void ArchiveDirectoryCommandExecuted()
        {
            ((ITreeViewItemViewModel)this)
                .FindChildrenOfType<IAuraTreeItem>()
                .Select(x => x.Value)
                .ForEach(x =>
                {
                    // The CanExecute check skips any item whose archive command is disabled; the
                    // other items are still handled in turn.
                    if (x.ArchiveDirectoryCommand.CanExecute(null))
                    {
                        x.ArchiveDirectoryCommand.Execute(null);
                    }
                });
        }

        private void RestoreDirectoryCommandExecuted()
        {
            ((ITreeViewItemViewModel)this)
                .FindChildrenOfType<IAuraTreeItem>()
                .Select(x => x.Value)
                .ForEach(x =>
                {
                    // Same check for the restore command, one item at a time.
                    if (x.RestoreDirectoryCommand.CanExecute(null))
                    {
                        x.RestoreDirectoryCommand.Execute(null);
                    }
                });
        }

        private void LoadAurasCommandExecuted()
        {
            ((ITreeViewItemViewModel)this)
                .FindChildrenOfType<IAuraTreeItem>()
                .Select(x => x.Value)
                .ForEach(x =>
                {
                    // Only aura items whose load command is enabled at this moment get loaded.
                    if (x.LoadAuraCommand.CanExecute(null))
                    {
                        x.LoadAuraCommand.Execute(null);
                    }
                });
        }

        private void UnloadAurasCommandExecuted()
        {
            ((ITreeViewItemViewModel)this)
                .FindChildrenOfType<IAuraTreeItem>()
                .Select(x => x.Value)
                .ForEach(x =>
                {
                    // Only aura items whose unload command is enabled at this moment get unloaded.
                    if (x.UnloadAuraCommand.CanExecute(null))
                    {
                        x.UnloadAuraCommand.Execute(null);
                    }
                });
        }
    }
}
