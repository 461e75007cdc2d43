/*
 * Growable int list starting at 16 slots; ToArray returns a copy trimmed to Count.
 */
using System;

sealed class IntList
{
    private int[] items;
    private int count;
    public int Count { get { return count; } }
    public int this[int index] { get { return items[index]; } }
    public IntList() { items = new int[16]; }
    /// <summary>
    /// Doubles capacity when full (16 becomes 32) and returns the new item's index.
    /// </summary>
    public int Add(int value) { if (count == items.Length) { int[] t = new int[count * 2]; Array.Copy(items, 0, t, 0, count); items = t; } items[count] = value; return count++; }
    public int[] ToArray() { int[] t = new int[count]; Array.Copy(items, 0, t, 0, count); return t; }
}
