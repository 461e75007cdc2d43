/// <summary>
/// A mutable binary tree node with a leaf flag, a 16-bit Symbol, and Left and Right child links.
/// </summary>
internal sealed class TreeNode {
		internal bool IsLeaf;
		internal ushort Symbol;
		internal TreeNode Left;
		internal TreeNode Right;
}
