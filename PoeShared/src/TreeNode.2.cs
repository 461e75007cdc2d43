/// <summary>
/// Binary tree node with left and right children, a mark flag and a rank.
/// </summary>
internal sealed class TreeNode
{
    internal bool Marked;
    internal ushort Rank;
    internal TreeNode Left;
    internal TreeNode Right;
}
