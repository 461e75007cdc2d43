// ReSharper disable once CheckNamespace
using System;

/// <summary>
/// Growable list of ints that starts with room for 16 and doubles its array when full, so 16 adds
/// fit and the 17th grows it to 32.
/// </summary>
internal sealed class IntList
{
    private int[] items;
    private int count;

    public int Count => this.count;

    public int this[int index] => this.items[index];

    public IntList()
    {
      this.items = new int[16];
    }

    /// <summary>
    /// Returns the index the value was stored at, which is the count before the add.
    /// </summary>
    public int Add(int value)
    {
      if (this.count == this.items.Length)
      {
        int[] resized = new int[this.count * 2];
        Array.Copy(this.items, 0, resized, 0, this.count);
        this.items = resized;
      }
      this.items[this.count] = value;
      return this.count++;
    }

    public int[] ToArray()
    {
      // Copies only the first count slots, leaving out unused capacity.
      int[] result = new int[this.count];
      Array.Copy(this.items, 0, result, 0, this.count);
      return result;
    }
  }

internal sealed class TreeNode
{
    internal bool IsRed;
    internal ushort Height;
    internal TreeNode Left;
    internal TreeNode Right;
}

internal sealed class NodePair
{
    internal TreeNode First;
    internal TreeNode Second;
  }
