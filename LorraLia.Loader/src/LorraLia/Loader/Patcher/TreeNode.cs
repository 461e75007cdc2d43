/*
 * A binary tree node: a leaf flag, a ushort value and two child links.
 */
namespace LorraLia.Loader.Patcher
{
    internal sealed class TreeNode
    {
        internal bool IsLeaf;

        internal ushort Value;

        internal TreeNode Left;

        internal TreeNode Right;
    }
}
