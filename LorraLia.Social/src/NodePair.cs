/// <summary>
/// Holds two TreeNode references side by side in mutable fields.
/// </summary>
internal sealed class NodePair
{
    internal TreeNode First;

    internal TreeNode Second;
}
