/*
 * Binary tree node where IsLeaf marks a node carrying a Symbol and the others link Left and Right.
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
