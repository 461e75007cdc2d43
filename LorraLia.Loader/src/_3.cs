/// <summary>
/// Holds a growable list of ints that starts with 16 slots and doubles when full, plus a binary
/// tree node with a leaf flag, a ushort symbol and two children, and a holder for a pair of nodes.
/// </summary>
internal sealed class IntList
{
    private int[] items;

    private int count;

    public int Count
    {
        get
        {
            return this.count;
        }
    }

    public int this[int index]
    {
        get
        {
            return this.items[index];
        }
    }

    public IntList()
    {
        this.items = new int[16];
    }

    public int Add(int value)
    {
        if (this.count == this.items.Length)
        {
            // Doubling gives amortized constant-time adds; the count is never zero here, because
            // the constructor allocates 16 slots.
            int[] newItems = new int[this.count * 2];
            System.Array.Copy((System.Array)this.items, 0, (System.Array)newItems, 0, this.count);
            this.items = newItems;
        }

        this.items[this.count] = value;
        // Returns the index just written, then advances count, so the first Add returns 0 and the
        // seventeenth returns 16.
        return this.count++;
    }

    public int[] ToArray()
    {
        int[] result = new int[this.count];
        System.Array.Copy((System.Array)this.items, 0, (System.Array)result, 0, this.count);
        return result;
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
