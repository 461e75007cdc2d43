/*
 * Append-only int list backed by an array that starts at 16 slots and doubles when full; values
 * are read by index or copied out by ToArray.
 */
using System;

internal sealed class IntList {
  private int[] items;

  private int count;

  public int Count {
    get {
      return count;
    }
  }

  public int this[int index] {
    get {
      return items[index];
    }
  }

  public IntList() {
    items = new int[16];
  }

  public int Add(int value) {
    if (count == items.Length) {
      int[] newItems = new int[count * 2];
      Array.Copy(items, 0, newItems, 0, count);
      items = newItems;
    }
    items[count] = value;
    // Returns the slot the value went into (0 for the first Add), then bumps the count.
    return (count++);
  }

  public int[] ToArray() {
    int[] array = new int[count];
    Array.Copy(items, 0, array, 0, count);
    return array;
  }
}
