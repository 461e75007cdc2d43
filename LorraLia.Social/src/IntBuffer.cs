/// <summary>
/// Append-only list of ints whose backing array starts at 16 slots and doubles whenever it fills.
/// </summary>
internal sealed class IntBuffer
{
	private int[] items;

	private int count;

	public int Count => count;

	public int this[int index] => items[index];

	public IntBuffer()
	{
		items = new int[16];
	}

	public int Add(int value)
	{
		if (count == items.Length)
		{
			int[] resized = new int[count * 2];
			System.Array.Copy(items, 0, resized, 0, count);
			items = resized;
		}
		items[count] = value;
		// Returns the slot the value was stored in, then advances the count.
		return count++;
	}

	public int[] ToArray()
	{
		int[] result = new int[count];
		System.Array.Copy(items, 0, result, 0, count);
		return result;
	}
}
