/// <summary>
/// Holds two tree node references together as one object.
/// </summary>
internal sealed class NodePair
{
    internal HuffmanNode First;
    internal HuffmanNode Second;
}
