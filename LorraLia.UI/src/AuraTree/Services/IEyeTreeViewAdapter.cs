/*
 * Declares a tree view over auras and folders. It covers selection, primary and secondary sort
 * types, and a text filter with match-case and regex switches. It also holds toggles for archived
 * and unloaded items, a visible count, and the items as an id-keyed cache and as a read-only
 * observable collection. SelectedItem is the only settable selection, while SelectedAura and
 * SelectedFolder are read-only, so callers change the selection only through SelectedItem.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ReactiveUI;
using PoeShared.Scaffolding;
using PoeShared.UI;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;

namespace LorraLia.UI.AuraTree.Services
{
    internal interface IEyeTreeViewAdapter : IDisposableReactiveObject
    {
        IAuraTreeItemMarker SelectedItem { get; set; }

        IAuraTreeAura SelectedAura { get; }
        
        IAuraFolderModel SelectedFolder { get; }

        AuraSortType PrimarySortType { get; set; }
        
        AuraSortType SecondarySortType { get; set; }
        
        bool FilterIsOpen { get; set; }
        
        string FilterText { get; set; }
        
        bool FilterMatchCase { get; set; }
        
        bool FilterIsRegex { get; set; }
        
        ICommand ClearFilterCommand { get; }

        ICommand ShowFilterCommand { get; }
        
        ICommand ToggleFilterMatchCaseCommand { get; }
        
        ICommand ToggleFilterIsRegexCommand { get; }

        bool ShowArchived { get; set; }
        
        bool ShowUnloaded { get; set; }
        
        int VisibleCount { get; }
        
        bool KeepSelectionInSync { get; set; }
        
        /// <summary>
        /// Items are keyed by their string id.
        /// </summary>
        IObservableCache<IAuraTreeItemMarker,string> TreeViewItemsById { get; }
        
        PoeShared.Scaffolding.IReadOnlyObservableCollection<IAuraTreeItemMarker> TreeViewItems { get; }
        
        /// <summary>
        /// Resolves an item id to a folder node asynchronously, whereas GetTreeNodeFor maps an aura
        /// to its aura node synchronously.
        /// </summary>
        Task<IAuraTreeFolderNode> FindTreeItemAsync(string itemId);
        
        IAuraTreeAuraNode GetTreeNodeFor(IAuraTreeAura aura);
    }
}
