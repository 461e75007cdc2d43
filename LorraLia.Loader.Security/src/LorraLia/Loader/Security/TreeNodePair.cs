/*
 * Carries two TreeNode references, First and Second, together as one object.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class TreeNodePair
    {
        internal TreeNode First;

        internal TreeNode Second;
    }
}
