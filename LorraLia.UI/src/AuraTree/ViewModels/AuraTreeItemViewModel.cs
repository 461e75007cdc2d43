/*
 * Abstract base view model for tree items (auras and directories) that keeps a display name with a
 * default, expand/collapse-all commands and an in-place rename mode tracked by IsFlipped. The name
 * lives in NameFallback, and the constructor re-raises its Value and DefaultValue changes as Name
 * and DefaultName notifications. Renaming takes two calls. The first call enters edit mode and
 * closes edit mode on every other item in the tree. The second call checks and applies the name,
 * then leaves edit mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using log4net;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;
using ReactiveUI;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal abstract class AuraTreeItemViewModel : TreeViewItemViewModel, INamedTreeItem
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraTreeItemViewModel));

        /// <summary>
        /// Characters refused in a new name; directory names are joined with the directory
        /// separator by BuildDirectoryPath, so a separator inside a name would split it into two
        /// segments.
        /// </summary>
        private static readonly char[] InvalidCharacters =
        {
            Path.DirectorySeparatorChar,
            Path.VolumeSeparatorChar,
            Path.AltDirectorySeparatorChar,
            Path.PathSeparator
        };
        
        protected readonly Fallback<string> NameFallback = new Fallback<string>();
        private readonly ObservableAsPropertyHelper<bool> parentIsExpandedProperty;
        private bool isFlipped;
        private DateTime createdAt;

        protected AuraTreeItemViewModel()
        {
            this.RaiseWhenSourceValue(x => x.Name, NameFallback, x => x.Value).AddTo(Anchors);
            this.RaiseWhenSourceValue(x => x.DefaultName, NameFallback, x => x.DefaultValue).AddTo(Anchors);
            
            RenameCommand = CommandWrapper.Create<string>(Rename);
            CancelRenameCommand = CommandWrapper.Create(CancelRename);
            
            CollapseAllCommand = CommandWrapper.Create(CollapseAll);
            ExpandAllCommand = CommandWrapper.Create(ExpandAll);

            // Each AuraDirectory combines its own ParentIsExpanded with its IsExpanded, so the
            // value is true only when every enclosing AuraDirectory is expanded; a parent that is
            // null or not an AuraDirectory gives true, and Switch drops the old parent's stream
            // when Parent changes.
            parentIsExpandedProperty = this
                   .WhenAnyValue(x => x.Parent)
                   .Select(x => x is AuraDirectory c ? c.WhenAnyValue(y => y.ParentIsExpanded).CombineLatest(c.WhenAnyValue(y => y.IsExpanded), (a, b) => a && b) : Observable.Return(true))
                   .Switch()
                   .ToProperty(this, x => x.ParentIsExpanded)
                   .AddTo(Anchors);
        }

        public abstract int AuraCount { get; }

        public abstract int LoadedAuraCount { get; }

        public abstract int UnloadedAuraCount { get; }

        public abstract int InitializedAuraCount { get; }

        public abstract bool AllInitialized { get; }

        public bool ParentIsExpanded => parentIsExpandedProperty.Value;

        public string DefaultName => NameFallback.DefaultValue;

        public string Name
        {
            get => NameFallback.Value;
            set => NameFallback.SetValue(value);
        }

        public CommandWrapper RenameCommand { get; }
        
        public CommandWrapper CancelRenameCommand { get; }

        public CommandWrapper CollapseAllCommand { get; }

        public CommandWrapper ExpandAllCommand { get; }

        public bool IsFlipped
        {
            get { return isFlipped; }
            set { RaiseAndSetIfChanged(ref isFlipped, value); }
        }

        public DateTime CreatedAt
        {
            get { return createdAt; }
            set { RaiseAndSetIfChanged(ref createdAt, value); }
        }

        /// <summary>
        /// Follows Parent links upward and returns the topmost item, or the item itself when it has
        /// no parent.
        /// </summary>
        public static ITreeViewItemViewModel GetRoot(ITreeViewItemViewModel self)
        {
            var result = self;
            while (result.Parent != null)
            {
                result = result.Parent;
            }

            return result;
        }

        /// <summary>
        /// Prepends each AuraDirectory name met while walking up, including the item itself if it
        /// is a directory, so directory B inside A yields "A" + separator + "B"; the trailing
        /// separator is trimmed, and null is returned instead of an empty string when no directory
        /// is found.
        /// </summary>
        public static string BuildDirectoryPath(ITreeViewItemViewModel self)
        {
            var parentDirectories = new StringBuilder();
            while (self != null)
            {
                if (self is AuraDirectory directory)
                {
                    parentDirectories.Insert(0, $"{directory.Name}{Path.DirectorySeparatorChar}");
                }

                self = self.Parent;
            }

            var result = parentDirectories.ToString().Trim(Path.DirectorySeparatorChar);
            return string.IsNullOrEmpty(result) ? null : result;
        }

        private void ExpandAll()
        {
            IsExpanded = true;
            // Only children of the directory type are expanded; this item's own IsExpanded is set
            // first.
            this.FindChildrenOfType<IDirectoryTreeViewItemViewModel>().ForEach(x => x.IsExpanded = true);
        }

        private void CollapseAll()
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

        private void Rename(string newName)
        {
            var trimmedName = newName?.Trim();
            
            if (IsFlipped)
            {
                // A blank, null or unchanged name leaves edit mode without an error instead of
                // applying anything.
                if (string.IsNullOrWhiteSpace(trimmedName) || Name == trimmedName)
                {
                    CancelRename();
                    return;
                }

                // Only siblings of the same concrete type count as duplicates, so a directory and
                // an aura under one parent may share a name; a top-level item skips this check.
                if (Parent != null && Parent.Children.OfType<AuraTreeItemViewModel>().Any(x => x.Name == trimmedName && x.GetType() == this.GetType()))
                {
                    // Throwing here and below skips the final toggle, so IsFlipped stays true and
                    // the editor remains open.
                    throw new InvalidOperationException("There already exists element with this name");
                }
                
                if (trimmedName.IndexOfAny(InvalidCharacters) >= 0)
                {
                    throw new InvalidOperationException($"Name contains invalid symbols - {InvalidCharacters.Select(x => x.ToString()).JoinStrings()}");
                }
                
                SetName(trimmedName);
            }
            else
            {
                // Entering edit mode closes any other item's editor across the whole tree, keeping
                // at most one rename open.
                GetRoot(this).FindChildrenOfType<AuraTreeItemViewModel>().Where(x => x.IsFlipped && x != this).ForEach(x => x.IsFlipped = false);
            }
            // After a successful SetName this turns edit mode off; from the else branch it turns
            // it on.
            IsFlipped = !IsFlipped;
        }

        private void SetName(string newName)
        {
            // An unchanged value is skipped, so no change notification or log entry is produced.
            if (newName == NameFallback.Value)
            {
                return;
            }

            var previousName = NameFallback.Value;
            NameFallback.SetValue(newName);
            Log.Debug($"Renamed {Name} to {NameFallback.DefaultValue}, raw => {previousName} -> {NameFallback.Value}");
        }
    }
}
