/// <summary>
/// Binary tree node holding a 16-bit code, a mark flag and two children.
/// </summary>
internal sealed class TreeNode
{
	internal bool IsMarked;

	internal ushort Code;

	internal TreeNode Left;

	internal TreeNode Right;
}
