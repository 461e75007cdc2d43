/// <summary>
///   A node of a binary tree.
/// </summary>
internal sealed class TreeNode
{
    // Whether this node is marked.
    internal bool Marked;

    // The symbol held by the node.
    internal ushort Symbol;

    // Left child.
    internal TreeNode Left;

    // Right child.
    internal TreeNode Right;
}
