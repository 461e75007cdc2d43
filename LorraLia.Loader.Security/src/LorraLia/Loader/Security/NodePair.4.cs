/*
 * Holds two tree node references as a pair, with no logic of its own.
 */
namespace LorraLia.Loader.Security
{
	internal sealed class NodePair
	{
		internal TreeNode First;
		internal TreeNode Second;
	}
}
