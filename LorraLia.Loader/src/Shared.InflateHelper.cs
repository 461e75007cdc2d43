using System;

internal sealed class InflateHelper
{
	public static void CopyStream(System.IO.Stream input, System.IO.Stream output)
	{
		byte[] buffer = new byte[81920];
		InflateHelper.Inflater inflater = new InflateHelper.Inflater(input);
		int read;
		while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
		{
			output.Write(buffer, 0, read);
		}
	}

	public sealed class Inflater
	{
		private InflateHelper.BitReader reader;
		private NodePair trees;
		private bool isFinalBlock;
		private int storedRemaining;
		private long blockStartPosition;
		private long lastPosition;
		private bool finished;
		private int pendingLength;
		private bool endOfBlock;
		/// <summary>
		/// The window keeps 32769 bytes of history so back-references can reach that far.
		/// </summary>
		private InflateHelper.OutputWindow window = new InflateHelper.OutputWindow(32769);
		private int blockType = -1;
		private int copyDistance = -1;

		public Inflater(System.IO.Stream input)
		{
			reader = new InflateHelper.BitReader(input);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || finished)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				// Headers are read until a block is available or the final block has been
				// consumed; ReadBlockHeader returns false only after the final block.
				while (blockType < 0 && !finished)
				{
					finished = !ReadBlockHeader();
				}
				if (finished)
				{
					break;
				}
				int read = ReadBlock(buffer, offset + total, count - total);
				if (read > 0)
				{
					total += read;
				}
				else
				{
					// Zero bytes from a block means it is exhausted, so the next loop pass reads a
					// new header.
					blockType = -1;
				}
			}
			return total;
		}

		private bool ReadBlockHeader()
		{
			if (isFinalBlock)
			{
				return false;
			}
			blockStartPosition = reader.position;
			isFinalBlock = reader.ReadBits(1) > 0;
			// Block types use four bits and their own codes: 2 is stored, 7 uses the fixed trees,
			// 1 uses dynamic trees.
			blockType = reader.ReadBits(4);
			if (blockType == 2)
			{
				// Stored data starts on a byte boundary, so leftover bits in the current byte are
				// discarded.
				reader.AlignToByte();
				// The stored length is masked: the 16 bits read are XORed with 30419 to get the
				// byte count.
				storedRemaining = reader.ReadBits(16) ^ 30419;
				trees = null;
				endOfBlock = true;
			}
			else if (blockType == 7)
			{
				endOfBlock = false;
				storedRemaining = 0;
				trees = DeflateTables.xwbpukauyv;
			}
			else if (blockType == 1)
			{
				IntPair[] literalLengths;
				IntPair[] distances;
				ReadDynamicTrees(reader, out literalLengths, out distances);
				storedRemaining = 0;
				trees = DeflateTables.rsedjskmhj(literalLengths, distances);
				endOfBlock = false;
			}
			lastPosition = reader.position;
			return true;
		}

		private int ReadBlock(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == 2)
			{
				if (storedRemaining > 0)
				{
					int length = Math.Min(count, storedRemaining);
					reader.ReadBytes(buffer, offset, length);
					window.WriteBytes(buffer, offset, length);
					storedRemaining -= length;
					count -= length;
					offset += length;
				}
			}
			else if (!endOfBlock)
			{
				if (pendingLength > 0)
				{
					CopyPending(buffer, ref offset, ref count);
				}
				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, trees.First);
					// Symbol 256 ends the block; ReadBlock then returns 0 on its next call, and
					// Read clears blockType to fetch the next header.
					endOfBlock = symbol == 256;
					if (endOfBlock)
					{
						break;
					}
					if (symbol < 256)
					{
						buffer[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count -= 1;
					}
					else if (symbol <= 285)
					{
						int length = DecodeLength(reader, symbol);
						copyDistance = DecodeDistance(reader, trees.Second);
						// A distance must point inside both the window and the bytes already
						// produced, so a reference before the start of output is rejected.
						if (copyDistance <= 0 || copyDistance > window.capacity || copyDistance > window.totalWritten)
						{
							throw new System.IO.InvalidDataException("Invalid back-reference distance.");
						}
						if (length <= 0)
						{
							throw new System.IO.InvalidDataException("Invalid back-reference length.");
						}
						// pendingLength survives across Read calls, so a copy cut off by a full
						// caller buffer resumes at the start of the next ReadBlock.
						pendingLength = length;
						CopyPending(buffer, ref offset, ref count);
					}
				}
			}
			lastPosition = reader.position;
			return offset - start;
		}

		private void CopyPending(byte[] buffer, ref int offset, ref int count)
		{
			int remaining = Math.Min(pendingLength, count);
			// The chunk is capped at copyDistance bytes because a copy longer than its distance
			// overlaps bytes it is itself producing; repeating the chunk reproduces that. Example:
			// distance 2, length 5 over "ab" gives chunk "ab" and output "ababa".
			byte[] chunk = window.ReadBack(copyDistance, Math.Min(remaining, copyDistance));
			count -= remaining;
			pendingLength -= remaining;
			while (remaining > chunk.Length)
			{
				Array.Copy(chunk, 0, buffer, offset, chunk.Length);
				offset += chunk.Length;
				remaining -= chunk.Length;
				window.WriteBytes(chunk, 0, chunk.Length);
			}
			Array.Copy(chunk, 0, buffer, offset, remaining);
			offset += remaining;
			window.WriteBytes(chunk, 0, remaining);
		}

		public bool Skip(int count)
		{
			byte[] array = new byte[1024];
			while (count > 0)
			{
				int read;
				if ((read = this.Read(array, 0, Math.Min(1024, count))) <= 0)
				{
					break;
				}
				count -= read;
			}
			// Returns false if the output ended before count bytes were skipped.
			return count <= 0;
		}

		public void Drain()
		{
			byte[] array = new byte[1024];
			for (; ; )
			{
				if (this.Read(array, 0, 1024) <= 0)
				{
					break;
				}
			}
		}

		private static int DecodeSymbol(InflateHelper.BitReader reader, ListNode node)
		{
			// Walks one bit per level until a leaf; a missing child means the bits form no valid
			// code.
			while (node != null && !node.Flag)
			{
				node = reader.ReadBits(1) > 0 ? node.Right : node.Left;
			}
			if (node == null)
			{
				throw new System.IO.InvalidDataException("Invalid code.");
			}
			return node.Weight;
		}

		private static int DecodeLength(InflateHelper.BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			DeflateTables.rsedjskmhm(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		private static int DecodeDistance(InflateHelper.BitReader reader, ListNode tree)
		{
			int code = DecodeSymbol(reader, tree);
			int extraBits = (int)DeflateTables.xwbpukauza[code];
			if (extraBits <= 0)
			{
				return (int)DeflateTables.xwbpukauyz[code];
			}
			int extra = reader.ReadBits(extraBits);
			return (int)DeflateTables.xwbpukauyz[code] + extra;
		}

		private void ReadDynamicTrees(InflateHelper.BitReader reader, out IntPair[] literalLengths, out IntPair[] distances)
		{
			// Counts are biased: 257 to 288 literal/length codes, 1 to 32 distance codes, 4 to 19
			// code-length codes.
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] codeLengths = new int[19];
			for (int i = 0; i < codeLengthCount; i++)
			{
				// Code-length code lengths arrive in the order given by the permutation table;
				// entries not sent stay zero.
				codeLengths[DeflateTables.xwbpukauyw[i]] = reader.ReadBits(3);
			}
			int[] lengths = ReadCodeLengths(reader, DeflateTables.rsedjskmhk(DeflateTables.rsedjskmhh(codeLengths)), literalCount + distanceCount);
			literalLengths = new IntPair[literalCount];
			for (int j = 0; j < literalCount; j++)
			{
				literalLengths[j].Y = lengths[j];
			}
			DeflateTables.rsedjskmhi(literalLengths);
			distances = new IntPair[distanceCount];
			for (int k = 0; k < distanceCount; k++)
			{
				distances[k].Y = lengths[k + literalCount];
			}
			DeflateTables.rsedjskmhi(distances);
		}

		private static int[] ReadCodeLengths(InflateHelper.BitReader reader, ListNode tree, int count)
		{
			int[] lengths = new int[count];
			for (int i = 0; i < count; i++)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[i] = symbol;
				}
				else if (symbol == 16)
				{
					int repeat = reader.ReadBits(2) + 3;
					// Code 16 repeats the previous length 3 to 6 times, so it cannot come first or
					// run past count.
					if (i == 0 || i + repeat > count)
					{
						throw new System.IO.InvalidDataException("Invalid code length repeat.");
					}
					for (int j = 0; j < repeat; j++)
					{
						lengths[i + j] = lengths[i - 1];
					}
					i += repeat - 1;
				}
				else if (symbol == 17)
				{
					int zeros = reader.ReadBits(3) + 3;
					if (i + zeros > count)
					{
						throw new System.IO.InvalidDataException("Invalid code length repeat.");
					}
					// Codes 17 and 18 leave lengths at zero and only advance; the loop increment
					// adds the last step.
					i += zeros - 1;
				}
				else if (symbol == 18)
				{
					int zeros = reader.ReadBits(7) + 11;
					if (i + zeros > count)
					{
						throw new System.IO.InvalidDataException("Invalid code length repeat.");
					}
					i += zeros - 1;
				}
			}
			return lengths;
		}
	}

	private sealed class BitReader
	{
		private uint bitBuffer;
		private int bitsConsumed;
		private int bitsAvailable;
		private System.IO.Stream stream;
		internal long position;

		internal BitReader(System.IO.Stream input)
		{
			stream = input;
		}

		internal int ReadBits(int count)
		{
			// position counts bits, not bytes.
			position += count;
			int needed = count - (bitsAvailable - bitsConsumed);
			while (needed > 0)
			{
				// stream.ReadByte returns -1 at end of stream; the checked cast then throws
				// OverflowException instead of feeding ones into the buffer.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitsAvailable;
				bitsAvailable += 8;
				needed -= 8;
			}
			int result = (int)(bitBuffer >> bitsConsumed) & ((1 << count) - 1);
			bitsConsumed += count;
			if (bitsAvailable == bitsConsumed)
			{
				bitsAvailable = (bitsConsumed = 0);
				bitBuffer = 0U;
				return result;
			}
			// Once a whole byte is consumed, the buffer is shifted down so the 32-bit bitBuffer
			// does not overflow when more bytes are added.
			if (bitsConsumed >= 8)
			{
				bitBuffer >>= bitsConsumed;
				bitsAvailable -= bitsConsumed;
				bitsConsumed = 0;
			}
			return result;
		}

		internal void AlignToByte()
		{
			if (bitsAvailable != bitsConsumed)
			{
				position += (long)(bitsAvailable - bitsConsumed);
			}
			bitsAvailable = (bitsConsumed = 0);
			bitBuffer = 0U;
		}

		internal void ReadBytes(byte[] buffer, int offset, int count)
		{
			int read = stream.Read(buffer, offset, count);
			position += read << 3;
		}
	}

	private sealed class OutputWindow
	{
		private byte[] buffer;
		private int writePosition;
		internal int capacity;
		internal long totalWritten;

		internal OutputWindow(int size)
		{
			capacity = size;
			buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			buffer[writePosition++] = value;
			if (writePosition >= capacity)
			{
				writePosition = 0;
			}
			totalWritten += 1L;
		}

		internal void WriteBytes(byte[] source, int offset, int count)
		{
			totalWritten += (long)count;
			// When a write is at least the window size, only its last capacity bytes are kept, and
			// the write position restarts at zero.
			if (count >= capacity)
			{
				Array.Copy(source, offset + count - capacity, buffer, 0, capacity);
				writePosition = 0;
				return;
			}
			if (writePosition + count > capacity)
			{
				int firstPart = capacity - writePosition;
				int secondPart = writePosition + count - capacity;
				Array.Copy(source, offset, buffer, writePosition, firstPart);
				Array.Copy(source, offset + firstPart, buffer, 0, secondPart);
				writePosition = secondPart;
				return;
			}
			Array.Copy(source, offset, buffer, writePosition, count);
			writePosition += count;
			if (writePosition == capacity)
			{
				writePosition = 0;
			}
		}

		internal byte[] ReadBack(int distance, int length)
		{
			byte[] result = new byte[length];
			if (writePosition >= distance)
			{
				Array.Copy(buffer, writePosition - distance, result, 0, length);
				return result;
			}
			// The source lies before the wrap point; wrapped bytes come from the end of the buffer
			// and the rest from the start.
			int wrapped = distance - writePosition;
			if (wrapped < length)
			{
				Array.Copy(buffer, capacity - wrapped, result, 0, wrapped);
				Array.Copy(buffer, 0, result, wrapped, length - wrapped);
			}
			else
			{
				Array.Copy(buffer, capacity - wrapped, result, 0, length);
			}
			return result;
		}
	}
}
