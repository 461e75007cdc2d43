/*
 * Holds a growable list of ints whose array doubles when full and copies out only the filled part,
 * plus a tree node with a leaf flag, symbol and two children, and a pair of node references.
 */
using System;

internal sealed class IntList
{
    private int[] items;
    private int count;

    public int Count
    {
        get { return this.count; }
    }

    public int this[int index]
    {
        get { return this.items[index]; }
    }

    public IntList()
    {
        this.items = new int[16];
    }

    public int Add(int value)
    {
        if (this.count == this.items.Length)
        {
            // Capacity starts at 16, so doubling never yields zero: 16, 32, 64.
            int[] grown = new int[this.count * 2];
            Array.Copy(this.items, 0, grown, 0, this.count);
            this.items = grown;
        }

        this.items[this.count] = value;
        // Returns the slot just written, then advances count, so the first Add returns 0.
        return this.count++;
    }

    public int[] ToArray()
    {
        int[] objArray = new int[this.count];
        Array.Copy(this.items, 0, objArray, 0, this.count);
        return objArray;
    }
}

internal sealed class TreeNode
{
    internal bool IsLeaf;
    internal ushort Symbol;
    internal TreeNode Left;
    internal TreeNode Right;
}

internal sealed class NodePair
{
    internal TreeNode Left;
    internal TreeNode Right;
}
