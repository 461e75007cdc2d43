// Stand-in for the maker's PoeShared library (not served by any registry): a tree view node known
// by its name. Its callers name no member of it.
namespace PoeShared.UI;

public interface INamedTreeItem : ITreeViewItemViewModel
{
}
