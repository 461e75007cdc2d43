namespace LorraLia.Loader.Security
{
    /// <summary>
    /// Holds two decoding-tree nodes as Left and Right.
    /// </summary>
    internal sealed class NodePair
    {
        internal HuffmanNode Left;
        internal HuffmanNode Right;
        public NodePair()
        {
        }
    }
}
