namespace LorraLia.Loader.Security
{
    /// <summary>
    /// A node of a binary decoding tree. Symbol has meaning only when IsLeaf is set.
    /// </summary>
    internal sealed class HuffmanNode
    {
        internal bool IsLeaf;
        internal ushort Symbol;
        internal HuffmanNode Left;
        internal HuffmanNode Right;
        public HuffmanNode()
        {
        }
    }
}
