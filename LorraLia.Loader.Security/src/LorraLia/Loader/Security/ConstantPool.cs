/*
 * Supplies int, long, float and double constants by index, and builds typed arrays from byte blobs
 * on demand. The first getter call creates the nested ConstantStore singleton. It opens an
 * embedded manifest resource named by XorDecodeName, passes the stream through
 * kwukayixqf.mrgoteujtf, and fills four tables that the getters then index directly.
 * DeserializeArray sends a caller's bytes through the same transform and parses a header holding a
 * type name, a count and a kind byte, followed by the elements.
 */
using System;
using System.IO;
using System.Reflection;

namespace LorraLia.Loader.Security
{
    internal sealed class ConstantPool
    {
        private sealed class ConstantStore
        {
            /// <summary>
            /// This field is declared before Instance, and static initializers run in textual
            /// order, so it is set before the constructor calls it; swapping the two would make the
            /// constructor invoke a null delegate.
            /// </summary>
            private static readonly ConstantDecoder decoder = XorDecodeName;

            /// <summary>
            /// Built by the type initializer, so the resource loads once, on first use; if loading
            /// throws, it surfaces as a TypeInitializationException and the store stays unusable.
            /// </summary>
            public static readonly ConstantStore Instance = new ConstantStore();

            /// <summary>
            /// Each table stays null when its decoded count is zero or less, and a getter for that
            /// kind then throws NullReferenceException.
            /// </summary>
            internal int[] ints;

            internal long[] longs;

            internal float[] floats;

            internal double[] doubles;

            private ConstantStore()
            {
                MemoryStream memoryStream = kwukayixqf.mrgoteujtf(typeof(ConstantStore).GetTypeInfo().Assembly
                    .GetManifestResourceStream(decoder()));
                Load(memoryStream);
            }

            /// <summary>
            /// Reads four sections in fixed order: ints, longs, floats, doubles. Each is an Int32
            /// count XORed with its own mask, followed by the values; int and long values are
            /// masked too, while floats and doubles are stored raw. The loops pre-decrement, so a
            /// count decoding to 3 fills indices 2, 1, 0 in that order, and the data lists entries
            /// from the last index down.
            /// </summary>
            private void Load(Stream s)
            {
                BinaryReader binaryReader = new BinaryReader(s);
                int num = binaryReader.ReadInt32() ^ 1688772534;
                if (num > 0)
                {
                    ints = new int[num];
                    while (--num >= 0)
                    {
                        ints[num] = binaryReader.ReadInt32() ^ 330521249;
                    }
                }

                num = binaryReader.ReadInt32() ^ 1850315077;
                if (num > 0)
                {
                    longs = new long[num];
                    while (--num >= 0)
                    {
                        // The mask is a positive long below 2^31, so only the low 32 bits of each
                        // value are flipped.
                        longs[num] = binaryReader.ReadInt64() ^ 1478881749L;
                    }
                }

                num = binaryReader.ReadInt32() ^ 487131500;
                if (num > 0)
                {
                    floats = new float[num];
                    while (--num >= 0)
                    {
                        floats[num] = binaryReader.ReadSingle();
                    }
                }

                num = binaryReader.ReadInt32() ^ 896182696;
                // Doubles are the final section, so an empty one can simply return.
                if (num <= 0)
                {
                    return;
                }

                doubles = new double[num];
                while (--num >= 0)
                {
                    doubles[num] = binaryReader.ReadDouble();
                }
            }

            /// <summary>
            /// Type.GetType runs before the kind byte is checked, so a name that cannot be resolved
            /// throws even for kinds 1 and 2, which never use the resolved type.
            /// </summary>
            internal static Array ReadArray(MemoryStream ling)
            {
                BinaryReader binaryReader = new BinaryReader(ling);
                string typeName = binaryReader.ReadString();
                int num = binaryReader.ReadInt32() ^ 1698149401;
                byte b = binaryReader.ReadByte();
                Type type = Type.GetType(typeName, throwOnError: true);
                if (b == 1)
                {
                    byte[] array = new byte[num];
                    binaryReader.Read(array, 0, num);
                    return array;
                }

                if (b == 2)
                {
                    // ReadChars decodes with the reader's default UTF-8 encoding, so num counts
                    // characters, not bytes.
                    return binaryReader.ReadChars(num);
                }

                // Kinds other than 1 and 2 go through FillArray, which boxes each value and stores
                // it with SetValue, so the named element type must accept that boxed value. With a
                // count of zero no element is read, so an unknown kind passes without error.
                Array array2 = Array.CreateInstance(type, num);
                FillArray(b, array2, num, binaryReader);
                return array2;
            }

            private static void FillArray(byte juan, Array t, int c, BinaryReader e)
            {
                for (int num = 0; num < c; num++)
                {
                    object value = null;
                    switch (juan)
                    {
                        case 3:
                            value = e.ReadBoolean();
                            break;
                        case 4:
                            value = e.ReadDouble();
                            break;
                        case 5:
                            value = e.ReadInt16();
                            break;
                        case 6:
                            value = e.ReadInt32();
                            break;
                        case 7:
                            value = e.ReadInt64();
                            break;
                        case 8:
                            value = e.ReadSByte();
                            break;
                        case 9:
                            value = e.ReadSingle();
                            break;
                        case 10:
                            value = e.ReadUInt16();
                            break;
                        case 11:
                            value = e.ReadUInt32();
                            break;
                        case 12:
                            value = e.ReadUInt64();
                            break;
                        case 13:
                            value = e.ReadDecimal();
                            break;
                        default:
                            throw new InvalidOperationException();
                    }

                    t.SetValue(value, num);
                }
            }
        }

        private delegate string ConstantDecoder();

        /// <summary>
        /// Each getter indexes the loaded table directly, so an index past its end throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static int GetInt32(int indication)
        {
            return ConstantStore.Instance.ints[indication];
        }

        public static long GetInt64(int indication)
        {
            return ConstantStore.Instance.longs[indication];
        }

        public static float GetSingle(int indication)
        {
            return ConstantStore.Instance.floats[indication];
        }

        public static double GetDouble(int indication)
        {
            return ConstantStore.Instance.doubles[indication];
        }

        public static Array DeserializeArray(byte[] value)
        {
            // The using disposes the transformed stream after ReadArray returns, once the array is
            // fully built.
            using (MemoryStream ling = kwukayixqf.mrgoteujtf(new MemoryStream(value)))
            {
                return ConstantStore.ReadArray(ling);
            }
        }

        /// <summary>
        /// Returns the resource name that ConstantStore opens, made by XORing each character of the
        /// stored literal with 0x8D.
        /// </summary>
        public static string XorDecodeName()
        {
            char[] array = "ÛÛËþÚ".ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = (char) (array[i] ^ 0x8D);
            }

            return new string(array);
        }
    }
}
