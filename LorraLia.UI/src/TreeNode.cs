/// <summary>
/// Binary tree node holding two child links, a red flag and a 16-bit height.
/// </summary>
internal sealed class TreeNode
{
	internal bool IsRed;

	internal ushort Height;

	internal TreeNode Left;

	internal TreeNode Right;
}
