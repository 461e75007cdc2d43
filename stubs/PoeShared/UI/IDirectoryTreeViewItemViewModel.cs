// Stand-in for the maker's PoeShared library (not served by any registry): a node of a tree view
// that holds other nodes, like a directory, and can be expanded.
namespace PoeShared.UI;

public interface IDirectoryTreeViewItemViewModel : ITreeViewItemViewModel
{
    bool IsExpanded { get; set; }
}
