/// <summary>
/// Binary tree nodes, where a leaf carries a 16-bit value; NodePair holds two nodes.
/// </summary>
sealed class Node
{
    internal bool IsLeaf;
    internal ushort Value;
    internal Node Left;
    internal Node Right;
}
sealed class NodePair
{
    internal Node First;
    internal Node Second;
}
