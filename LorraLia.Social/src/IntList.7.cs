using System;

sealed class IntList {

	int[] items;
	int count;

	/// <summary> Number of stored values </summary>
	public int Count { get { return count; } }
	
	/// <summary> Gets a value at the specified index </summary>
	public int this[int index] { get { return items[index]; } }
	
	/// <summary> Constructs a new list of values </summary>
	public IntList() { items = new int[16]; }

	/// <summary> Appends a value. </summary>
	/// <returns> The position of the value just written </returns>
	public int Add(int value) {
		if (count == items.Length) {
			// Doubling keeps appends amortised constant; capacity starts at 16, so it grows 16,
			// 32, 64.
			int[] s = new int[count * 2];
			System.Array.Copy(items, 0, s, 0, count);
			items = s;
		}
		// The slot at count is always free here, since a full array was just doubled.
		items[count] = value;
		return count++;
	}

	/// <summary> Returns a copy of the stored values. </summary>
	public int[] ToArray() {
		// Sized to count, not capacity, so unused trailing slots are never exposed.
		int[] s = new int[count];
		System.Array.Copy(items, 0, s, 0, count);
		return s;
	}

}
