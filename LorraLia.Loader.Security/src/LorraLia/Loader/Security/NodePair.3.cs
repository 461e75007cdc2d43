/*
 * Bundles two tree nodes so they travel as one object.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class NodePair
    {
        internal TreeNode First;
        internal TreeNode Second;
    }
}
