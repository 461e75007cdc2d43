/*
 * Decompresses a Deflate-like bit stream into an output stream. Decompress pulls chunks from an
 * Inflater and writes them out until Read returns zero. The Inflater reads each block header
 * through a BitReader and uses a 4-bit type field to choose between raw stored bytes and
 * Huffman-coded literals and back-references. Every output byte is also written to an
 * OutputWindow, a circular history that back-references copy from. Pending match and stored-byte
 * counts live in fields between Read calls, so callers may ask for output in any buffer size.
 */
using System;
using System.IO;

internal sealed class DeflateDecoder
{
	//
	// decompress a raw Deflate-style stream
	//
	public static void Decompress(Stream inStream, Stream outStream)
	{
		// Read returns 0 only once the block flagged as last has been fully drained, which ends
		// the loop.
		var buffer = new byte[81920];
		var inflater = new Inflater(inStream);
		while (true)
		{
			var count = inflater.Read(buffer, 0, buffer.Length);
			if (count <= 0)
				break;
			outStream.Write(buffer, 0, count);
		}
	}

	//
	// Stream reader that inflates deflate-style blocks
	//
	public sealed class Inflater
	{
		/// <summary>
		/// These values are compared against the 4-bit type field that follows the 1-bit last-block
		/// flag.
		/// </summary>
		const int StoredBlock = 6;
		const int FixedBlock = 8;
		const int DynamicBlock = 12;

		public Inflater(Stream baseStream)
		{
			reader = new BitReader(baseStream);
		}

		public int Read(byte[] bytes, int offset, int count)
		{
			if (count == 0)
				return 0;
			if (finished)
				return 0;
			int total = 0;
			// One call may span several blocks: when a block yields 0 bytes, blockType is reset to
			// -1 so the next pass reads a new header.
			while (total < count)
			{
				while (blockType < 0 && !finished)
					finished = !ReadBlockHeader();
				if (finished)
					break;
				var read = InflateBlock(bytes, offset + total, count - total);
				if (read <= 0)
					blockType = -1;
				else
					total += read;
			}

			return total;
		}

		bool ReadBlockHeader()
		{
			if (isLastBlock)
				return false;
			blockStartBits = reader.totalBits;
			isLastBlock = reader.ReadBits(1) > 0;
			blockType = reader.ReadBits(4);
			if (blockType == StoredBlock)
			{
				reader.AlignToByte();
				// A stored block's length is the next 16 bits after byte alignment, XORed with a
				// fixed constant. Setting endOfBlock keeps the Huffman branch of InflateBlock from
				// running for this block.
				storedRemaining = reader.ReadBits(16) ^ 46550;
				trees = null;
				endOfBlock = true;
			}
			else if (blockType == FixedBlock)
			{
				storedRemaining = 0;
				trees = DeflateTables.FixedTrees;
				endOfBlock = false;
			}
			else if (blockType == DynamicBlock)
			{
				ReadDynamicCodes(reader, out var literalCodes, out var distanceCodes);
				storedRemaining = 0;
				trees = DeflateTables.BuildTrees(literalCodes, distanceCodes);
				endOfBlock = false;
			}

			blockEndBits = reader.totalBits;
			return true;
		}

		int InflateBlock(byte[] bytes, int offset, int count)
		{
			int start = offset;
			if (blockType == StoredBlock)
			{
				// Stored bytes also go into the window so that later Huffman blocks can refer back
				// to them.
				if (storedRemaining > 0)
				{
					int n = Math.Min(count, storedRemaining);
					reader.ReadRaw(bytes, offset, n);
					window.WriteBytes(bytes, offset, n);
					storedRemaining -= n;
					offset += n;
				}
			}
			else if (!endOfBlock)
			{
				// A match cut short when the previous caller buffer filled up is finished before
				// any new symbol is decoded.
				if (copyRemaining > 0)
					CopyMatch(bytes, ref offset, ref count);
				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, trees.First);
					// Symbol 256 leaves endOfBlock true, so the next call produces 0 bytes and
					// Read moves on to the next header. Symbols above 285 are read and dropped.
					endOfBlock = symbol == 256;
					if (endOfBlock)
						break;
					if (symbol < 256)
					{
						bytes[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count--;
					}
					else if (symbol <= 285)
					{
						int length = ReadLength(reader, symbol);
						int distance = ReadDistance(reader, trees.Second);
						// The distance must reach back no further than the window holds, which is
						// 32769 bytes.
						if (distance <= 0 || distance > window.windowSize)
							throw new InvalidDataException("Invalid back-reference distance.");
						copyDistance = distance;
						copyRemaining = length;
						CopyMatch(bytes, ref offset, ref count);
					}
				}
			}

			blockEndBits = reader.totalBits;
			return offset - start;
		}

		/// <summary>
		/// Copies up to count bytes of the current match and keeps the rest in copyRemaining. When
		/// the match is longer than its distance, the last distance bytes are repeated; for
		/// example, distance 2 over "ab" with n=5 writes ab, ab, a, giving "ababa".
		/// </summary>
		void CopyMatch(byte[] bytes, ref int offset, ref int count)
		{
			int n = Math.Min(copyRemaining, count);
			var chunk = window.CopyLastBytes(copyDistance, Math.Min(n, copyDistance));
			count -= n;
			copyRemaining -= n;
			while (n > chunk.Length)
			{
				Array.Copy(chunk, 0, bytes, offset, chunk.Length);
				offset += chunk.Length;
				n -= chunk.Length;
				window.WriteBytes(chunk, 0, chunk.Length);
			}

			Array.Copy(chunk, 0, bytes, offset, n);
			offset += n;
			window.WriteBytes(chunk, 0, n);
		}

		/// <summary>
		/// Returns false if the stream ends before count bytes have been discarded.
		/// </summary>
		public bool SkipBytes(int count)
		{
			var buffer = new byte[1024];
			int read;
			while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
				count -= read;
			return count <= 0;
		}

		public void Drain()
		{
			var buffer = new byte[1024];
			while (Read(buffer, 0, 1024) > 0)
			{
			}
		}

		static int DecodeSymbol(BitReader reader, TreeNode node)
		{
			// Each bit picks a child, 1 for Right and 0 for Left. A missing child means the bits
			// match no code.
			while (node != null && !node.IsLeaf)
			{
				if (reader.ReadBits(1) > 0)
					node = node.Right;
				else
					node = node.Left;
			}

			if (node == null)
				throw new InvalidDataException("Invalid Huffman code.");
			return node.Symbol;
		}

		static int ReadLength(BitReader reader, int symbol)
		{
			DeflateTables.GetLengthBase(symbol, out var baseLength, out var extraBits);
			if (extraBits > 0)
				return baseLength + reader.ReadBits(extraBits);
			return baseLength;
		}

		static int ReadDistance(BitReader reader, TreeNode tree)
		{
			int code = DecodeSymbol(reader, tree);
			// The code is checked against both tables so that a malformed tree cannot index past
			// either one.
			if (code < 0 || code >= DeflateTables.DistanceBase.Length || code >= DeflateTables.DistanceExtraBits.Length)
				throw new InvalidDataException("Invalid distance code.");
			int baseDistance = DeflateTables.DistanceBase[code];
			int extraBits = DeflateTables.DistanceExtraBits[code];
			if (extraBits > 0)
				return baseDistance + reader.ReadBits(extraBits);
			return baseDistance;
		}

		void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
		{
			// The header gives 257 to 288 literal/length codes, 1 to 32 distance codes and 4 to 19
			// code-length codes.
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = DeflateTables.CodeLengthOrder;
			int[] codeLengthLengths = new int[19];
			// Lengths arrive in CodeLengthOrder; entries that are not read stay 0, which marks
			// those symbols as unused.
			for (int i = 0; i < codeLengthCount; i++)
				codeLengthLengths[order[i]] = reader.ReadBits(3);
			TreeNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateCodes(codeLengthLengths));
			// Literal and distance lengths are read as one sequence, so a repeat may cross from
			// one set into the other before the array is split.
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literalCodes = new HuffmanCode[literalCount];
			for (int i = 0; i < literalCount; i++)
				literalCodes[i].Length = lengths[i];
			DeflateTables.AssignCodes(literalCodes);
			distanceCodes = new HuffmanCode[distanceCount];
			for (int i = 0; i < distanceCount; i++)
				distanceCodes[i].Length = lengths[i + literalCount];
			DeflateTables.AssignCodes(distanceCodes);
		}

		static int[] ReadCodeLengths(BitReader reader, TreeNode tree, int total)
		{
			int[] lengths = new int[total];
			int i = 0;
			while (i < total)
			{
				int symbol = DecodeSymbol(reader, tree);
				if (symbol < 16)
				{
					lengths[i] = symbol;
				}
				else if (symbol == 16)
				{
					// Symbol 16 repeats the previous length 3 to 6 times. It is rejected at index
					// 0 or when the repeat would run past total.
					int repeat = reader.ReadBits(2) + 3;
					if (i == 0 || i + repeat > total)
						throw new InvalidDataException("Invalid code length repeat.");
					for (int j = 0; j < repeat; j++)
						lengths[i + j] = lengths[i - 1];
					// One less than the repeat count, because the i++ at the bottom of the loop
					// adds the last step.
					i += repeat - 1;
				}
				else if (symbol == 17)
				{
					// Symbols 17 and 18 give runs of zeros (3 to 10 and 11 to 138). The array
					// starts zeroed, so the index only needs to skip ahead.
					int repeat = reader.ReadBits(3) + 3;
					i += repeat - 1;
				}
				else if (symbol == 18)
				{
					int repeat = reader.ReadBits(7) + 11;
					i += repeat - 1;
				}

				i++;
			}

			return lengths;
		}

		readonly BitReader reader;
		NodePair trees;
		bool isLastBlock;
		int storedRemaining;
		long blockStartBits;
		long blockEndBits;
		bool finished;
		int copyRemaining;
		bool endOfBlock;
		readonly OutputWindow window = new OutputWindow(32769);
		int blockType = -1;
		int copyDistance = -1;
	}

	sealed class BitReader
	{
		internal BitReader(Stream baseStream)
		{
			this.baseStream = baseStream;
		}

		/// <summary>
		/// Bits are taken least-significant first. For example, with bitpos 3 and bitsavail 8,
		/// ReadBits(7) loads one byte at shift 8, returns bits 3 to 9, then shifts right by 10,
		/// leaving bitsavail 6 and bitpos 0.
		/// </summary>
		internal int ReadBits(int nbits)
		{
			totalBits += nbits;
			int needed = nbits - (bitsavail - bitpos);
			while (needed > 0)
			{
				// At end of stream ReadByte returns -1, and the checked cast to uint throws
				// OverflowException.
				bits |= checked((uint)baseStream.ReadByte()) << bitsavail;
				bitsavail += 8;
				needed -= 8;
			}

			var result = (int)(bits >> bitpos) & ((1 << nbits) - 1);
			bitpos += nbits;
			if (bitsavail == bitpos)
			{
				bitsavail = bitpos = 0;
				bits = 0U;
				return result;
			}

			// Bits already consumed are shifted out so that new bytes still fit in the 32-bit
			// buffer.
			if (bitpos >= 8)
			{
				bits >>= bitpos;
				bitsavail -= bitpos;
				bitpos = 0;
			}

			return result;
		}

		/// <summary>
		/// Whole bytes are loaded only as needed, so fewer than 8 bits remain here; dropping them
		/// moves the next read to a byte boundary.
		/// </summary>
		internal void AlignToByte()
		{
			if (bitsavail != bitpos)
				totalBits += bitsavail - bitpos;
			bitsavail = bitpos = 0;
			bits = 0U;
		}

		/// <summary>
		/// Reads straight from the base stream, so it is valid only after AlignToByte has emptied
		/// the bit buffer.
		/// </summary>
		internal void ReadRaw(byte[] bytes, int offset, int length)
		{
			int read = baseStream.Read(bytes, offset, length);
			totalBits += read << 3;
		}

		uint bits;
		int bitpos;
		int bitsavail;
		readonly Stream baseStream;
		internal long totalBits;
	}

	/// <summary>
	/// Circular buffer of the most recent windowSize output bytes; windowEnd is the next write
	/// position, and totalWritten counts every byte written.
	/// </summary>
	sealed class OutputWindow
	{
		internal OutputWindow(int windowSize)
		{
			this.windowSize = windowSize;
			window = new byte[windowSize];
		}

		internal void WriteByte(byte value)
		{
			window[windowEnd++] = value;
			if (windowEnd >= windowSize)
				windowEnd = 0;
			totalWritten++;
		}

		internal void WriteBytes(byte[] source, int offset, int length)
		{
			totalWritten += length;
			// A write at least as long as the window keeps only its final windowSize bytes.
			if (length >= windowSize)
			{
				Array.Copy(source, offset + length - windowSize, window, 0, windowSize);
				windowEnd = 0;
				return;
			}

			if (windowEnd + length > windowSize)
			{
				int firstPart = windowSize - windowEnd;
				int secondPart = windowEnd + length - windowSize;
				Array.Copy(source, offset, window, windowEnd, firstPart);
				Array.Copy(source, offset + firstPart, window, 0, secondPart);
				windowEnd = secondPart;
				return;
			}

			Array.Copy(source, offset, window, windowEnd, length);
			windowEnd += length;
			if (windowEnd == windowSize)
				windowEnd = 0;
		}

		/// <summary>
		/// Callers pass length no greater than distance, so the copy never reaches past windowEnd.
		/// </summary>
		internal byte[] CopyLastBytes(int distance, int length)
		{
			byte[] result = new byte[length];
			if (windowEnd >= distance)
			{
				Array.Copy(window, windowEnd - distance, result, 0, length);
				return result;
			}

			// The start of the copy lies before index 0, so it begins near the array's end. For
			// example, with windowEnd 3, distance 5 and length 4, wrapped is 2: two bytes come
			// from the tail and two from index 0.
			int wrapped = distance - windowEnd;
			if (wrapped < length)
			{
				Array.Copy(window, windowSize - wrapped, result, 0, wrapped);
				Array.Copy(window, 0, result, wrapped, length - wrapped);
			}
			else
			{
				Array.Copy(window, windowSize - wrapped, result, 0, length);
			}

			return result;
		}

		readonly byte[] window;
		int windowEnd;
		internal int windowSize;
		internal long totalWritten;
	}
}
