/*
 * Groups two tree nodes into one object, kept in First-then-Second order.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class CodeTreeNodePair
    {
        internal CodeTreeNode First;
        internal CodeTreeNode Second;
    }
}
