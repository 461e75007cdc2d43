/*
 * Holds a growing sequence of ints in an array that starts with 16 slots and doubles whenever Add
 * finds it full.
 */
using System;

internal sealed class IntList
{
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
			int[] array = new int[this.count * 2];
			System.Array.Copy(this.items, 0, array, 0, this.count);
			this.items = array;
		}
		this.items[this.count] = value;
		// Returns the index just written, so the first Add yields 0.
		return this.count++;
	}

	public int[] ToArray()
	{
		int[] array = new int[this.count];
		System.Array.Copy(this.items, 0, array, 0, this.count);
		return array;
	}

	private int[] items;

	private int count;
}
