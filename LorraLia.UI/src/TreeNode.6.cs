/// <summary>
/// Binary tree node with a ushort symbol, a mark flag and two children.
/// </summary>
internal sealed class TreeNode {
    internal bool IsMarked;
    internal ushort Symbol;
    internal TreeNode Left;
    internal TreeNode Right;
}
