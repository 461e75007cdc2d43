/*
 * Provides a growable list of ints and two plain holder types for Huffman tree nodes and node
 * pairs; the classes share no state.
 */
using System;
internal sealed class IntList
{
    private int[] items;
    private int count;
    public int Count
    {
        get {
            return count;
        }
    }
    public int this[int index]
    {
        get {
            return items[index];
        }
    }
    public IntList()
    {
        items = new int[16];
    }
    public int Add(int value)
    {
        if (count == items.Length)
        {
            // Doubles capacity when full; for example, adding the 17th value grows 16 slots to 32.
            int[] a = new int[count * 2];
            System.Array.Copy(items, 0, a, 0, count);
            items = a;
        }
        items[count] = value;
        // Returns the slot index used, then advances count.
        return count++;
    }
    public int[] ToArray()
    {
        // Copies only the filled slots, not the spare capacity.
        int[] a = new int[count];
        System.Array.Copy(items, 0, a, 0, count);
        return a;
    }
}
internal sealed class HuffmanNode
{
    internal bool IsLeaf;
    internal ushort Code;
    internal HuffmanNode Left;
    internal HuffmanNode Right;
    public HuffmanNode()
    {
    }
}
internal sealed class NodePair
{
    internal HuffmanNode First;
    internal HuffmanNode Second;
    public NodePair()
    {
    }
}
