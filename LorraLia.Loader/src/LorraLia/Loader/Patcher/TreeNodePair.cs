/*
 * Groups two TreeNode references, First and Second, in one object.
 */
namespace LorraLia.Loader.Patcher
{
    internal sealed class TreeNodePair
    {
        internal TreeNode First;

        internal TreeNode Second;
    }
}
