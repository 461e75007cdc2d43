/*
 * Stores ints in an array that starts at 16 slots and doubles when full; Add returns each value's
 * index, and ToArray copies out only the filled part.
 */
using System;

/// <summary>
/// Represents a growable list of ints.
/// </summary>
internal sealed class IntList
{
	// Fields
	private int[] items;
	private int count;

	// Constructors
	public IntList()
	{
		this.items = new int[16];
	}

	// Properties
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

	// Methods
	public int Add(int value)
	{
		if (this.count == this.items.Length)
		{
			// Count equals the length here and is at least 16, so a full 16-slot array grows to
			// 32.
			int[] a = new int[this.count * 2];
			Array.Copy(this.items, 0, a, 0, this.count);
			this.items = a;
		}
		this.items[this.count] = value;
		return this.count++;
	}

	public int[] ToArray()
	{
		int[] result = new int[this.count];
		Array.Copy(this.items, 0, result, 0, this.count);
		return result;
	}
}
