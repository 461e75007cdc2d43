/*
 * Binary tree node with two child links, plus a leaf flag and a symbol.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class TreeNode
    {
        internal bool IsLeaf;
        internal ushort Symbol;
        internal TreeNode Left;
        internal TreeNode Right;
    }
}
