/*
 * Base view model for nodes in a tree of auras and directories. It holds a name that falls back to
 * a default, a flip flag that serves as inline rename mode, and a creation time. Rename toggles
 * the flip: entering clears the flag on every other node under the root, and leaving checks the
 * trimmed name and commits it. ParentIsExpanded follows the chain of ancestor directories, and
 * GetPath joins directory names from the root down. Subscriptions and the property helper are tied
 * to Anchors.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using log4net;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal abstract class AuraTreeNodeViewModel : TreeViewItemViewModel, IAuraTreeNodeViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraTreeNodeViewModel));

        /// <summary>
        /// Characters rejected by Rename, because directory names become path segments in GetPath.
        /// </summary>
        private static readonly char[] InvalidNameChars = new[]
        {
            Path.DirectorySeparatorChar,
            Path.VolumeSeparatorChar,
            Path.AltDirectorySeparatorChar,
            Path.PathSeparator
        };
                
        /// <summary>
        /// Name and DefaultName read this fallback, and the constructor raises their change
        /// notifications when its Value or DefaultValue changes.
        /// </summary>
        protected readonly Fallback<string> nameSource = new Fallback<string>();
        private readonly ObservableAsPropertyHelper<bool> parentIsExpanded;
        private bool isFlipped;
        private DateTime createdAt;

        public abstract int AuraCount { get; }
        public abstract int LoadedAuraCount { get; }
        public abstract int UnloadedAuraCount { get; }
        public abstract int InitializedAuraCount { get; }
        public abstract bool AllInitialized { get; }

        protected AuraTreeNodeViewModel()
        {
            RenameCommand = CommandWrapper.Create<string>(Rename);
            CancelRenameCommand = CommandWrapper.Create(CancelRename);
            this.RaiseWhenSourceValue(x => x.Name, nameSource, x => x.Value).AddTo(Anchors);
            this.RaiseWhenSourceValue(x => x.DefaultName, nameSource, x => x.DefaultValue).AddTo(Anchors);
            CollapseAllCommand = CommandWrapper.Create(CollapseAll);
            ExpandAllCommand = CommandWrapper.Create(ExpandAll);

            // Rebuilt whenever Parent changes. A directory parent yields true only while that
            // parent is expanded and its own ParentIsExpanded is true, so the check runs up every
            // ancestor directory. A null or non-directory parent yields true. Switch drops the old
            // parent's subscription.
            parentIsExpanded = this
                .WhenAnyValue(x => x.Parent)
                .Select(x => x is IAuraDirectoryViewModel directory
                    ? Observable.CombineLatest(directory.WhenAnyValue(y => y.ParentIsExpanded), directory.WhenAnyValue(y => y.IsExpanded), (parentExpanded, isExpanded) => parentExpanded && isExpanded)
                    : Observable.Return(true))
                .Switch()
                .ToProperty(this, x => x.ParentIsExpanded)
                .AddTo(Anchors);
        }
        
        private void CollapseAll()
        {
            IsExpanded = false;
            // Only descendants that are directory items are touched; aura leaves have nothing to
            // collapse.
            this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = false);
        }

        private void ExpandAll()
        {
            IsExpanded = true;
            this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = true);
        }

        public bool ParentIsExpanded => parentIsExpanded.Value;

        public string DefaultName => nameSource.DefaultValue;

        public string Name
        {
            get => nameSource.Value;
            set => nameSource.SetValue(value);
        }

        public CommandWrapper RenameCommand { get; }
        public CommandWrapper CancelRenameCommand { get; }
               
        public CommandWrapper CollapseAllCommand { get; }
        public CommandWrapper ExpandAllCommand { get; }

        public bool IsFlipped
        {
            get => isFlipped;
            set => RaiseAndSetIfChanged(ref isFlipped, value);
        }

        public DateTime CreatedAt
        {
            get => createdAt;
            set => RaiseAndSetIfChanged(ref createdAt, value);
        }

        /// <summary>
        /// Follows Parent links until one is null, so a parentless node returns itself; the
        /// argument itself must not be null.
        /// </summary>
        public static PoeShared.UI.ITreeViewItemViewModel FindRoot(PoeShared.UI.ITreeViewItemViewModel node)
        {
            PoeShared.UI.ITreeViewItemViewModel result = node;
            while (result.Parent != null)
            {
                result = result.Parent;
            }

            return result;
        }

        /// <summary>
        /// Walks up to the root, prepending each directory's name and a separator and skipping
        /// other nodes, including the start node if it is a directory. An aura in "B" inside "A"
        /// builds "A/B/", trimmed to "A/B"; with no directories it returns null.
        /// </summary>
        public static string GetPath(PoeShared.UI.ITreeViewItemViewModel node)
        {
            var path = new StringBuilder();
            while (node != null)
            {
                if (node is IAuraDirectoryViewModel directory)
                {
                    path.Insert(0, $"{directory.Name}{System.IO.Path.DirectorySeparatorChar}");
                    node = node.Parent;
                }
                else
                {
                    node = node.Parent;
                }
            }

            var instanceId = path.ToString().Trim(System.IO.Path.DirectorySeparatorChar);
            return string.IsNullOrEmpty(instanceId) ? null : instanceId;
        }
        
        private void CancelRename()
        {
            if (!IsFlipped)
            {
                return;
            }

            IsFlipped = false;
        }
        
        private void Rename(string newName)
        {
            newName = newName?.Trim();
            // The flipped state means an edit is open, so this call is the commit.
            if (IsFlipped)
            {
                // A blank or unchanged name closes the edit without renaming; the early return
                // skips the final toggle.
                if (string.IsNullOrWhiteSpace(newName)
                    || Name == newName)
                {
                    CancelRename();
                    return;
                }

                // Duplicates are checked only among siblings of the same concrete type, with
                // case-sensitive string equality. A throw here or below leaves the edit open.
                if (Parent != null && Parent.Children.OfType<AuraTreeNodeViewModel>().Any(x => x.Name == newName && x.GetType() == GetType()))
                {
                    throw new InvalidOperationException("Same name already exists");
                }

                if (newName?.IndexOfAny(InvalidNameChars) >= 0)
                {
                    throw new InvalidOperationException($"Directory cannot contain any of the following symbols: {InvalidNameChars.Select(x => x.ToString()).JoinStrings(" ")}");
                }

                SetName(newName);
            }
            else
            {
                // Opening an edit closes any other open edit in the whole tree, so at most one
                // node is in rename mode.
                FindRoot(this).FindChildrenOfType<AuraTreeNodeViewModel>().Where(x => x.IsFlipped && x != this).ForEach(x => x.IsFlipped = false);
            }

            // Closes the edit after a commit, or opens it after the loop above.
            IsFlipped = !IsFlipped;
        }
        
        /// <summary>
        /// Does nothing when the name is unchanged. The log reads Name after SetValue, so it
        /// already shows the new name.
        /// </summary>
        private void SetName(string newName)
        {
            if (newName == nameSource.Value)
            {
                return;
            }

            var previousName = nameSource.Value;
            nameSource.SetValue(newName);
            Log.Debug($"Renaming {Name}, default name {nameSource.DefaultValue}, from {previousName} to {nameSource.Value}");
        }
    }
}
