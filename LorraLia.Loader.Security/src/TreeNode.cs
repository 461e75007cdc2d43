/// <summary>
/// Binary tree node with two child links, a boolean flag and a ushort level.
/// </summary>
internal sealed class TreeNode
{
    internal bool Marked;
    internal ushort Level;
    internal TreeNode Left;
    internal TreeNode Right;
}
