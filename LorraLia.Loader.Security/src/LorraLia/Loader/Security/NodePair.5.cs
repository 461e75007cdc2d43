/*
 * Groups two tree node references as a single object, First and Second.
 */
namespace LorraLia.Loader.Security
{
	internal sealed class NodePair
	{
		internal TreeNode First;
		internal TreeNode Second;
	}
}
