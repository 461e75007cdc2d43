/// <summary>
/// Holds two TreeNode references as a plain left and right pair.
/// </summary>
internal sealed class NodePair
{
    internal TreeNode Left;
    internal TreeNode Right;
}
