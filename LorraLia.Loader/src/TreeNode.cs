/*
 * Binary tree node with a leaf flag, a Symbol value, and left and right children.
 */
#pragma warning disable

internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal TreeNode Left;
    internal TreeNode Right;

    public TreeNode() { }
}
