/// <summary>
/// Holds two TreeNode references, First and Second, both null until assigned.
/// </summary>
internal sealed class NodePair
{

    internal TreeNode First;

    internal TreeNode Second;

    public NodePair()
    {
    }
}
