// Stand-in for the maker's PoeShared library (not served by any registry): walks over a tree of
// nodes: the nodes of a type below a node (depth first), the root, and expanding the directories
// above a node.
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

    public static IEnumerable<ITreeViewItemViewModel> FindChildren(this ITreeViewItemViewModel node, System.Func<ITreeViewItemViewModel, bool> predicate)
    {
        return node.FindChildrenOfType<ITreeViewItemViewModel>().Where(predicate);
    }

    public static ITreeViewItemViewModel FindRoot(this ITreeViewItemViewModel node)
    {
        var root = node;
        while (root.Parent != null)
        {
            root = root.Parent;
        }

        return root;
    }

    public static void ExpandParentDirectories(this ITreeViewItemViewModel node)
    {
        for (var parent = node.Parent; parent != null; parent = parent.Parent)
        {
            if (parent is IDirectoryTreeViewItemViewModel directory)
            {
                directory.IsExpanded = true;
            }
        }
    }
}
