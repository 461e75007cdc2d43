using System;

/// <summary>
/// Growable int list: starts at 16 slots and doubles when full, so appends are amortized constant
/// time.
/// </summary>
internal sealed class IntList
	{
		internal IntList()
		{
			items = new int[16];
		}

		internal int Add(int value)
		{
			if (count == items.Length)
			{
				int[] dest = new int[count * 2];
				Array.Copy(items, 0, dest, 0, count);
				items = dest;
			}
			items[count] = value;
			// Returns the index the value was stored at, then advances the count.
			return count++;
		}

		internal int[] ToArray()
		{
			// Copies only the filled slots, so the result never exposes spare capacity.
			int[] array = new int[count];
			Array.Copy(items, 0, array, 0, count);
			return array;
		}

		internal int Count => count;

		/// <summary>
		/// Checks only the backing array length, so indices between Count and capacity read stale
		/// zeros without throwing.
		/// </summary>
		internal int this[int index] => items[index];

		private int[] items;

		private int count;
	}
	internal sealed class TreeNode
	{
		internal TreeNode()
		{
		}

		internal bool isMarked;

		internal ushort tag;

		internal TreeNode left;

		internal TreeNode right;

		internal static int MixPrimary(int value)
		{
			switch (value)
			{
			case 33:
				return -8;
			case 36:
				return -6;
			case 27:
				return -60;
			case 39:
				return -62;
			case 34:
				return -61;
			case 37:
				return -58;
			case 32:
				return -63;
			case 29:
				return -59;
			case 31:
				return -57;
			default:
				return -1;
			}
		}

		/// <summary>
		/// Codes not listed map to -1, the same value code 50 maps to.
		/// </summary>
		internal static int ResolveIndex(int value)
		{
			switch (value)
			{
			default:
				return -1;
			case 30:
				return -4;
			case 38:
				return -26;
			case 41:
				return -31;
			case 44:
				return -29;
			case 45:
				return -22;
			case 46:
				return -20;
			case 47:
				return -21;
			case 48:
				return -3;
			case 49:
				return -32;
			case 50:
				return -1;
			case 53:
				return -15;
			case 57:
				return -16;
			case 68:
				return -13;
			case 70:
				return -128;
			}
		}
	}
	internal sealed class NodePair
	{
		internal NodePair()
		{
		}

		internal TreeNode first;

		internal TreeNode second;
	}
