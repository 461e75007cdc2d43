namespace Org.BouncyCastle.Utilities.Zlib
{
	/// <summary>
	/// Describes one Huffman tree: its code table, symbol frequencies, largest used code and length
	/// limit.
	/// </summary>
	internal sealed class HuffmanTree
	{
		// Bit length codes must not exceed MaxBlBits bits
		internal const int MaxBlBits = 7;

		// maximum number of bits in a code
		const int MAX_BITS = 15;

		// number of bit length codes
		const int BL_CODES = 19;

		// number of distance codes
		const int D_CODES = 30;

		// number of literal bytes 0..255
		const int LITERALS = 256;

		// number of length codes, not counting the end-of-block code
		const int LENGTH_CODES = 29;

		// number of Literal or Length codes, including the end-of-block code
		const int L_CODES = (LITERALS + 1 + 29);

		/// <summary>
		/// Fixed code tables shared by the static literal/length and distance trees.
		/// </summary>
		internal static readonly short[] StaticLiteralCodes;
		internal static readonly short[] StaticDistanceCodes;

		internal static readonly HuffmanTree StaticLiteralDesc;
		internal static readonly HuffmanTree StaticDistanceDesc;
		internal static readonly HuffmanTree StaticBlDesc;

		internal short[] Codes;

		internal int[] Frequencies;

		/// <summary>
		/// Highest symbol index with a nonzero frequency; symbols above it are not coded.
		/// </summary>
		internal int MaxCode;

		/// <summary>
		/// Longest code length allowed for this tree, for example MAX_BITS for literals or
		/// MaxBlBits for bit length codes.
		/// </summary>
		internal int MaxLength;

		/// <summary>
		/// First symbol index that carries extra bits, such as lengths or distances past their base
		/// values.
		/// </summary>
		internal int ExtraBitsBase;
	}
}
