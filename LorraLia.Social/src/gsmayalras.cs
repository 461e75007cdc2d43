/*
 * Loads a table of strings from an embedded resource once, on first use, and returns them by
 * integer key. The resource name comes from udpgidafhg with key 0, and the stream passes through
 * gsmayalraz.udpgidafiv before being read.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class gsmayalras
{
	private delegate string Decoder(int key);

	private sealed class StringTable
	{
		private static readonly Decoder Decode = udpgidafhg;

		public static readonly StringTable Instance = new StringTable();

		private Dictionary<int, string> strings;

		static StringTable()
		{
		}

		private StringTable()
		{
			Stream stream = gsmayalraz.udpgidafiv(Assembly.GetExecutingAssembly().GetManifestResourceStream(Decode(0)));
			BinaryReader binaryReader = new BinaryReader(stream);
			strings = new Dictionary<int, string>();
			long length = stream.Length;
			while (stream.Position < length)
			{
				// Each key comes from the offset where its string starts: offset plus 24, XORed
				// with 9624, so the first string, at offset 0, gets key 24 ^ 9624 = 9600.
				strings.Add(((int)stream.Position + 24) ^ 9624, binaryReader.ReadString());
			}
		}

		public string Get(int key)
		{
			// A key that matches no string's start offset makes the indexer throw
			// KeyNotFoundException.
			return strings[key];
		}
	}

	public static string udpgidafhf(int key)
	{
		return StringTable.Instance.Get(key);
	}

	public static string udpgidafhg(int key)
	{
		char[] t = "××ýáÉ".ToCharArray();
		for (int num = t.Length - 1; num >= 0; num--)
		{
			t[num] = (char)(t[num] ^ 133 ^ key);
		}
		return new string(t);
	}
}
