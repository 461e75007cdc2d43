/*
 * Declares the contract for the aura tree: the selected tree node and selected aura, the flat aura
 * list, the tree nodes, two sort keys and the root directory. SortItems receives the available
 * auras together with the directory settings, and directory nodes are looked up or made by path.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.ViewModels;
using PoeShared;
using PoeShared.Scaffolding;
using PoeShared.UI;

namespace LorraLia.UI.AuraTree.Services
{
    internal interface IEyeAuraTreeService : IDisposableReactiveObject
    {
        ITreeViewItemViewModel SelectedItem { get; set; }

        IEyeAuraViewModel SelectedValue { get; set; }

        ReadOnlyObservableCollection<IEyeAuraViewModel> ItemsSource { get; }

        /// <summary>
        /// Both sort keys use the same AuraSortType values and are set independently of each other.
        /// </summary>
        AuraSortType PrimarySortType { get; set; }

        AuraSortType SecondarySortType { get; set; }

        ReadOnlyObservableCollection<ITreeViewItemViewModel> TreeViewItems { get; }
        
        IReadOnlyCollection<AuraDirectoryProperties> GetAllDir();

        IEyeAuraTreeDirViewModel GetOrCreateDirByPath(string path);

        EyeAuraTreeViewItemViewModel GetTreeItemByViewModel(IEyeAuraViewModel viewModel);

        IEyeAuraTreeDirViewModel Root { get; }

        void SortItems(
            ReadOnlyObservableCollection<IEyeAuraViewModel> availableModels, 
            AuraDirectoryProperties[] directories
            );
    }
}
