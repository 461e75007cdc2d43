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
		// When the buffer is full its capacity doubles, keeping existing values in place; starting
		// from 16, the seventeenth Add grows it to 32.
		if (count == items.Length)
		{
			int[] sourceArray = items;
			items = new int[count * 2];
			System.Array.Copy(sourceArray, 0, items, 0, count);
		}
		items[count] = value;
		// Returns the slot the value was stored in.
		return count++;
	}

	public int[] ToArray()
	{
		int[] array = new int[count];
		// Copies only the first count values, leaving out unused capacity.
		System.Array.Copy(items, 0, array, 0, count);
		return array;
	}
}
internal sealed class Node
{
	internal bool IsRed;

	internal ushort Rank;

	internal Node Left;

	internal Node Right;
}
internal sealed class NodeRange
{
	internal Node First;

	internal Node Last;
}
