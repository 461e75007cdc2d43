/*
 * Supplies a growable int list that doubles its array when full, a binary tree node holding a flag
 * and a 16-bit code, and a pair of node references.
 */
using System;
using System.Runtime.CompilerServices;

internal sealed class IntList
{
    private int[] items;
    private int count;
    public int Count { get { return count; } }
    [System.Runtime.CompilerServices.IndexerName("Item")]
    public int this[int index] { get { return items[index]; } }
    public IntList() { items = new int[16]; }
    public int Add(int value)
    {
        if (count == items.Length)
        {
            // Capacity doubles from the initial 16, so the 17th Add copies into a 32-slot array.
            int[] grown = new int[count * 2];
            System.Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        // Returns the slot index used, then increments count.
        items[count] = value; return count++;
    }
    public int[] ToArray()
    {
        int[] result = new int[count];
        System.Array.Copy(items, 0, result, 0, count);
        return result;
    }
}
internal sealed class TreeNode
{
    internal bool Marked;
    internal ushort Code;
    internal TreeNode Left;
    internal TreeNode Right;
}
internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;
}
