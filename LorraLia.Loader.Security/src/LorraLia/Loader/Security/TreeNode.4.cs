/*
 * Binary tree node holding left and right child links, a ushort value and a flag.
 */
namespace LorraLia.Loader.Security
{
	internal sealed class TreeNode
	{
		internal bool IsSet;
		internal ushort Value;
		internal TreeNode Left;
		internal TreeNode Right;
	}
}
