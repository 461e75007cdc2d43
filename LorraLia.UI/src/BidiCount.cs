/// <summary>
/// Binary tree nodes whose leaves carry a symbol; NodePair holds two nodes.
/// </summary>
internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Symbol;

    internal TreeNode Left;
    internal TreeNode Right;
}

internal sealed class NodePair
{
    internal TreeNode Left;
    internal TreeNode Right;
}
