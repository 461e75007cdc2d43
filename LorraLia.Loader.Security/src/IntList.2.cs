/*
 * Appends ints into a backing array that starts at sixteen slots and doubles when full; ToArray
 * copies out only the filled prefix.
 */
using System;

internal sealed class IntList
{
	public IntList()
	{
		this.items = new int[16];
	}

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

	public int Add(int value)
	{
		if (this.count == this.items.Length)
		{
			// Doubling keeps appends cheap on average: 16, then 32, then 64.
			int[] array = new int[this.count * 2];
			Array.Copy(this.items, 0, array, 0, this.count);
			this.items = array;
		}
		this.items[this.count] = value;
		int num = this.count;
		this.count = num + 1;
		// Returns the index the value was just stored at.
		return num;
	}

	public int[] ToArray()
	{
		int[] array = new int[this.count];
		Array.Copy(this.items, 0, array, 0, this.count);
		return array;
	}

	private int[] items;

	private int count;
}
