/*
 * Three small internal types: a growable int list whose storage doubles when full, a binary tree
 * node that is either a leaf or has two children, and a holder for two nodes.
 */
using System;

internal sealed class GrowableIntList
{
  private int[] items;
  private int count;

  public int Count => this.count;

  public int this[int index] => this.items[index];

  public GrowableIntList() => this.items = new int[16];

  public int Add(int value)
  {
    // When full, capacity doubles from 16 to 32 to 64, and existing items are copied over.
    if (this.count == this.items.Length)
    {
      int[] a = new int[this.count * 2];
      Array.Copy((Array) this.items, 0, (Array) a, 0, this.count);
      this.items = a;
    }
    this.items[this.count] = value;
    // Post-increment returns the slot just written, so the first value added gets index 0.
    return this.count++;
  }

  public int[] ToArray()
  {
    // The copy holds only the Count values added so far, without the spare capacity.
    int[] a = new int[this.count];
    Array.Copy((Array) this.items, 0, (Array) a, 0, this.count);
    return a;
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
  internal TreeNode First;
  internal TreeNode Second;
}
