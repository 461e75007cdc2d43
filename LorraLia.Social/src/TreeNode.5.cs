/// <summary>
/// Node with a flag, an unsigned 16-bit value, and Left and Right links.
/// </summary>
internal sealed class TreeNode
{
	internal bool Flag;

	internal ushort Value;

	internal TreeNode Left;

	internal TreeNode Right;
}
