/*
 * Looks up strings by integer id from an embedded resource. The nested StringTable singleton reads
 * that resource once, on the first GetString call, after passing it through kwukayixqf.mrgoteujtf.
 * It stores each length-prefixed string under an id derived from the string's byte offset, so
 * callers use these derived ids rather than raw offsets.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LorraLia.Loader.Security
{
    internal sealed class ResourceStrings
    {
        private sealed class StringTable
        {
            /// <summary>
            /// Declared before Instance so it is initialized before the constructor calls it.
            /// </summary>
            private static readonly StringTableDecoder decoder = XorDecode;

            public static readonly StringTable Instance = new StringTable();

            private Dictionary<int, string> strings;

            private StringTable()
            {
                MemoryStream memoryStream = kwukayixqf.mrgoteujtf(typeof(StringTable).GetTypeInfo().Assembly
                    .GetManifestResourceStream(decoder(0)));
                BinaryReader binaryReader = new BinaryReader(memoryStream);
                strings = new Dictionary<int, string>();
                long length = memoryStream.Length;
                while (memoryStream.Position < length)
                {
                    // The key is taken from Position before ReadString advances it, so a string at
                    // offset 0 gets (0 + 59) ^ 32779 = 32816. Distinct offsets always give
                    // distinct keys, so Add never hits a duplicate.
                    strings.Add((((int) memoryStream.Position + 59) ^ 32779), binaryReader.ReadString());
                }
            }

            public string Lookup(int control)
            {
                // An id not present in the table throws KeyNotFoundException.
                return strings[control];
            }
        }

        private delegate string StringTableDecoder(int abc);

        public static string GetString(int item)
        {
            return StringTable.Instance.Lookup(item);
        }

        /// <summary>
        /// XORs each character with a mask made from a fixed expression and mem2; StringTable
        /// passes 0.
        /// </summary>
        public static string XorDecode(int mem2)
        {
            char[] array = "ÿòãá".ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = (char) (array[i] ^ (unchecked(((((-1855887068 - -524413981 + 31283877) ^ 432504573) + -82299483) >> 5) ^ -46989145) ^ mem2));
            }

            return new string(array);
        }
    }
}
