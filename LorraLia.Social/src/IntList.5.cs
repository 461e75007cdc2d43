/*
 * Append-only int buffer: Add returns each new value's index, and ToArray copies out just the
 * filled part.
 */
using System;

internal sealed class IntList {
	private int[] items;
	private int count;

	public int Count {
		get { return count; }
	}

	public int this[int index] {
		get { return items[index]; }
	}

	public IntList() { items = new int[16]; }

	public int Add(int value) {
		if (count == items.Length) {
			// When full, capacity doubles: 16, then 32, then 64.
			int[] grown = new int[count * 2];
			Array.Copy(items, 0, grown, 0, count); items = grown;
		}
		items[count] = value;
		return count++;
	}

	public int[] ToArray() {
		int[] result = new int[count];
		Array.Copy(items, 0, result, 0, count); return result;
	}
}
