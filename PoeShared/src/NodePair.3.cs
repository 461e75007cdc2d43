/// <summary>
/// Holds two tree nodes, First and Second, as one mutable pair.
/// </summary>
internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;
}
