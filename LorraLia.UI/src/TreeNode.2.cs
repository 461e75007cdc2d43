/// <summary>
/// Binary tree node holding a leaf flag, a ushort code and left and right child links.
/// </summary>
internal sealed class TreeNode
{
	internal bool IsLeaf;

	internal ushort Code;

	internal TreeNode Left;

	internal TreeNode Right;
}
