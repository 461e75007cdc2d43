/// <summary>
/// A pair of tree nodes.
/// </summary>
internal sealed class NodePair
{
    // The first node.
    internal TreeNode Primary;

    // The second node.
    internal TreeNode Secondary;
}
