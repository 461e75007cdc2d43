/*
 * Growable int list that starts with 16 slots and doubles its capacity whenever an Add finds it
 * full.
 */
using System;

internal sealed class IntList
{
	private int[] items;

	private int count;

	public int Count => count;

	public int this[int index] => items[index];

	public IntList()
	{
		items = new int[16];
	}

	public int Add(int value)
	{
		if (count == items.Length)
		{
			int[] array = new int[count * 2];
			Array.Copy(items, 0, array, 0, count);
			items = array;
		}
		items[count] = value;
		// Returns the index just written (the old count), then increments count, so successive
		// Adds return 0, 1, 2 and so on.
		return count++;
	}

	public int[] ToArray()
	{
		int[] array = new int[count];
		Array.Copy(items, 0, array, 0, count);
		return array;
	}
}
