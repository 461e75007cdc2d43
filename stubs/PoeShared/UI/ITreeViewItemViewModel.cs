// Stand-in for the maker's PoeShared library (not served by any registry): a node of a tree view,
// with its parent and its children.
using System.Collections.Generic;

namespace PoeShared.UI;

public interface ITreeViewItemViewModel
{
    ITreeViewItemViewModel Parent { get; }

    IEnumerable<ITreeViewItemViewModel> Children { get; }
}
