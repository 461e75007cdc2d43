/*
 * A growable int list plus binary tree nodes, each with a mark flag, a ushort symbol and two
 * children, and a holder for a pair of nodes.
 */
using System;


#pragma warning disable 8625
#pragma warning disable 8618
namespace LorraLia.Social.Internal.Compression
{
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
			// When the list is full, capacity doubles from the initial 16 (16, 32, 64 and so on),
			// copying only the used slots.
			if (count == items.Length)
			{
				int[] t = new int[count * 2];
				System.Array.Copy(items, 0, t, 0, count);
				items = t;
			}
			items[count] = value;
			// Returns the index the value was stored at, then advances the count.
			return count++;
		}
		public int[] ToArray()
		{
			int[] t = new int[count];
			System.Array.Copy(items, 0, t, 0, count);
			return t;
		}
    }
    internal sealed class TreeNode
	{
		internal bool IsMarked;
		internal ushort Symbol;
		internal TreeNode Left;
		internal TreeNode Right;
    }
    internal sealed class TreeNodePair
	{
		internal TreeNode First;
		internal TreeNode Second;
    }
}
#pragma warning restore 8618
#pragma warning restore 8625
