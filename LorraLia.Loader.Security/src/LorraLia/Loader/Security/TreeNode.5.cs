/*
 * Binary tree node with a leaf flag, a ushort value and left and right child links.
 */
namespace LorraLia.Loader.Security
{
	internal sealed class TreeNode
	{
		internal bool IsLeaf;
		internal ushort Value;
		internal TreeNode Left;
		internal TreeNode Right;
	}
}
