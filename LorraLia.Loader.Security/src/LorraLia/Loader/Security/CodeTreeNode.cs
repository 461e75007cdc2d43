/*
 * Binary tree node: leaves carry a 16-bit symbol, inner nodes link two children.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class CodeTreeNode
    {
        internal bool IsLeaf;
        internal ushort Symbol;
        internal CodeTreeNode Left;
        internal CodeTreeNode Right;
    }
}
