/*
 * Wraps an aura tree item and turns its archived, loaded and initialized flags into counts of 0 or
 * 1 for this node, using binding rules that every instance shares.
 */
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PropertyBinder;

namespace LorraLia.UI.AuraTree.ViewModels
{
    internal sealed class EyeAuraTreeViewItemViewModel : AuraTreeItemViewModelBase, IAuraTreeItem, INamedAuraTreeItem, ITreeViewItemViewModel
    {
        private static readonly Binder<EyeAuraTreeViewItemViewModel> Binder = new Binder<EyeAuraTreeViewItemViewModel>();
        private static readonly IFluentLog Log = typeof(EyeAuraTreeViewItemViewModel).PrepareLogger();

        private readonly AuraTreeItemViewModel value;

        /// <summary>
        /// The rules are registered once for the type, when the static constructor runs, and apply
        /// to each instance.
        /// </summary>
        static EyeAuraTreeViewItemViewModel()
        {
            // An archived item counts as not loaded even when IsLoaded is true: IsArchived true
            // with IsLoaded true gives 0.
            Binder.Bind(x => !x.Value.IsArchived && x.Value.IsLoaded ? 1 : 0)
                .To(x => x.LoadedAuraCount);
            Binder.Bind(x => x.Value.IsInitialized ? 1 : 0)
                .To(x => x.InitializedAuraCount);
            Binder.Bind(x => x.Value.IsArchived ? 1 : 0)
                .To(x => x.ArchivedAuraCount);
        }

        public AuraTreeItemViewModel Value => value;

        public override string ToString()
        {
            return $"{nameof(EyeAuraTreeViewItemViewModel)} IsSelected: {IsSelected}, value: {Value}";
        }
    }
}
