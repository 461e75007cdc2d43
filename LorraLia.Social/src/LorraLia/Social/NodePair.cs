/*
 * Holds two TreeNode references, First and Second, as one object.
 */
namespace LorraLia.Social
{
    internal sealed class NodePair
    {
        internal TreeNode First;
        internal TreeNode Second;
    }
}
