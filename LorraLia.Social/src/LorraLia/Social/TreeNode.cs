/*
 * Binary tree node with Left and Right children, an IsLeaf flag and a Symbol.
 */
namespace LorraLia.Social
{
    internal sealed class TreeNode
    {
        internal bool IsLeaf;

        internal ushort Symbol;

        internal TreeNode Left;

        internal TreeNode Right;
    }
}
