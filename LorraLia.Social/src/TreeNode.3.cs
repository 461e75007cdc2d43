/// <summary>
/// Binary tree node with Left and Right links, an IsLeaf flag and a ushort Symbol.
/// </summary>
internal sealed class TreeNode {
	internal bool IsLeaf;
	internal ushort Symbol;
	internal TreeNode Left, Right;
}
