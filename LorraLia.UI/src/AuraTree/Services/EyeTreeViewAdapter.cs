/*
 * Connects an aura workspace to a tree view by supplying the view models for its nodes. The base
 * class, given the workspace and a scheduler, builds the tree from the root folder and calls the
 * two overrides for each node. Each override passes this adapter and the raw node to an injected
 * factory, which returns an aura or folder view model.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.UI;
using Unity;

namespace LorraLia.UI.AuraTree.Services
{
    internal sealed class EyeTreeViewAdapter : AuraTreeAdapterBase
    {
        /// <summary>
        /// Builds the view model for a single aura node. Its arguments are this adapter, then the
        /// node.
        /// </summary>
        private readonly IFactory<ReactiveAuraTreeItemViewModel, IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>> auraNodeFactory;
        private readonly IFactory<ReactiveFolderTreeItemViewModel, IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>> folderNodeFactory;

        /// <summary>
        /// The dependency attribute selects the named scheduler registration that the base class
        /// uses.
        /// </summary>
        public EyeTreeViewAdapter(
          IAuraFolderModel rootFolder,
          IFactory<ReactiveAuraTreeItemViewModel, IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>> auraNodeFactory,
          IFactory<ReactiveFolderTreeItemViewModel, IEyeTreeViewAdapter, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel>> folderNodeFactory,
          IEyeAuraWorkspace workspace,
          [Dependency("UISchedulerIfNotOnUIThread")] IScheduler uiScheduler)
          : base(workspace, uiScheduler)
        {
            // Both factories are stored before InitializeRoot runs, so they are already set if the
            // base class calls the overrides during that call.
            this.auraNodeFactory = auraNodeFactory;
            this.folderNodeFactory = folderNodeFactory;
            // AddTo registers the root folder with Anchors, so its lifetime is tied to this
            // adapter.
            InitializeRoot(rootFolder.AddTo(Anchors));
        }

        protected override IAuraTreeAuraNode CreateAuraNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node)
        {
            return auraNodeFactory.Create(this, node);
        }

        protected override IAuraTreeFolderNode CreateFolderNodeWrapper(ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node)
        {
            return folderNodeFactory.Create(this, node);
        }
    }
}
