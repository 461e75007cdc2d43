/// <summary>
/// Provides a growable list of ints whose Add returns each value's index, plus plain binary-tree
/// node and node-pair holders that have no behaviour of their own.
/// </summary>
internal sealed class IntBuffer
{
    private int[] items;
    private int count;

    public int Count => count;

    public int this[int index] => items[index];

    public IntBuffer()
    {
        items = new int[16];
    }

    public int Add(int value)
    {
        if (count == items.Length)
        {
            // Doubling from the initial 16 keeps capacity nonzero; for example, the 17th Add
            // copies 16 items into a 32-slot array.
            var grown = new int[count * 2];
            System.Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        items[count] = value;
        // Post-increment returns the slot just written, so the first Add yields 0.
        return count++;
    }

    public int[] ToArray()
    {
        var result = new int[count];
        System.Array.Copy(items, 0, result, 0, count);
        return result;
    }
}

internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Value;
    internal TreeNode Left;
    internal TreeNode Right;
    public TreeNode()
    {
    }

}

internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;
    public NodePair()
    {
    }

}
