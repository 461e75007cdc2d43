/// <summary>
/// Append-only int buffer starting at 16 slots and doubling when full; ToArray copies only the
/// Count used items.
/// </summary>
internal sealed class IntList
{
	private int[] items;

	private int count;

	public int Count
	{
		get
		{
			return count;
		}
	}

	public int this[int index]
	{
		get
		{
			return items[index];
		}
	}

	public IntList()
	{
		items = new int[16];
	}

	public int Add(int value)
	{
		if (count == items.Length)
		{
			int[] s = new int[count * 2];
			System.Array.Copy(items, 0, s, 0, count);
			items = s;
		}
		items[count] = value;
		// Returns the index just written, so the first Add returns 0.
		return count++;
	}

	public int[] ToArray()
	{
		int[] s = new int[count];
		System.Array.Copy(items, 0, s, 0, count);
		return s;
	}
}
