/// <summary>
/// Holds two TreeNode references, First and Second, together.
/// </summary>
internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;
}
