// Stand-in for the maker's PoeShared library (not served by any registry): the nodes of a type
// below a tree node, depth first.
using System.Collections.Generic;
using System.Linq;

namespace PoeShared.UI;

public static class TreeViewItemViewModelExtensions
{
    public static IEnumerable<T> FindChildrenOfType<T>(this ITreeViewItemViewModel node)
    {
        foreach (var child in node.Children ?? Enumerable.Empty<ITreeViewItemViewModel>())
        {
            if (child is T match)
            {
                yield return match;
            }

            foreach (var descendant in child.FindChildrenOfType<T>())
            {
                yield return descendant;
            }
        }
    }
}
