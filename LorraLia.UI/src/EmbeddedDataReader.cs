using System;
using System.IO;
using System.Reflection;

internal sealed class EmbeddedDataReader
{
    public static int ReadInt(int index)
    {
        // Throws NullReferenceException if the stored Int32 count was zero or less, because the
        // table is then never allocated. The same applies to the other three readers.
        return EmbeddedDataReader.ResourceTables.Instance.Int32Values[index];
    }

    public static long ReadLong(int index)
    {
        return EmbeddedDataReader.ResourceTables.Instance.Int64Values[index];
    }

    public static float ReadFloat(int index)
    {
        return EmbeddedDataReader.ResourceTables.Instance.SingleValues[index];
    }

    public static double ReadDouble(int index)
    {
        return EmbeddedDataReader.ResourceTables.Instance.DoubleValues[index];
    }

    public static Array DeserializeArray(byte[] data)
    {
        // The stream is disposed in the finally block even if ReadArray throws partway through.
        Stream stream = hjjtbdtbze.uftqgsgbtt(new MemoryStream(data));
        try
        {
            return EmbeddedDataReader.ResourceTables.ReadArray(stream);
        }
        finally
        {
            if (stream != null)
                stream.Dispose();
        }
    }

    public static string GetResourceName()
    {
        // Each char is XORed with 129, and XOR undoes itself, so the stored text is the name with
        // the same mask applied.
        char[] charArray = "îïÌÌ".ToCharArray();
        int index = charArray.Length;
        while (--index >= 0)
        {
            charArray[index] = (char)(charArray[index] ^ 129);
        }
        return new string(charArray);
    }

    public EmbeddedDataReader()
    {
    }

    internal static int ComputeSeed(int value)
    {
        // Only inputs 98, 99, 101, 102, 103 and 105 have a case. Any other input returns -1.
        switch (value - 98)
        {
            case 7:
                return unchecked(-(~1918599949 >> 1 ^ -290965292) ^ 679085740);
            case 0:
                return unchecked((~(1038031939 + -180505133 ^ 688884010) ^ 437476099) >> 5);
            case 1:
                return unchecked(~(445627560 - -47553156) ^ 493180707);
            case 5:
                return unchecked(((~-648481845 ^ -254440630) + 610560214 << 1) + 173154126);
            case 4:
                return unchecked(~(93673628 >> 2) >> 1 ^ 11709201);
            case 3:
                return unchecked((-983195128 - -662128356 ^ 107622368) + 357120229);
            default:
                return -1;
        }
    }

    private sealed class ResourceTables
    {
        private static readonly EmbeddedDataReader.NameProvider resourceNameProvider;
        public static readonly EmbeddedDataReader.ResourceTables Instance;
        internal int[] Int32Values;
        internal long[] Int64Values;
        internal float[] SingleValues;
        internal double[] DoubleValues;

        static ResourceTables()
        {
            // This must run before Instance is created, because the private constructor calls
            // resourceNameProvider to find the resource.
            EmbeddedDataReader.ResourceTables.resourceNameProvider = new EmbeddedDataReader.NameProvider(EmbeddedDataReader.GetResourceName);
            EmbeddedDataReader.ResourceTables.Instance = new EmbeddedDataReader.ResourceTables();
        }

        private ResourceTables()
        {
            // Assembly.GetExecutingAssembly is the assembly holding this class, so the resource
            // has to be embedded alongside it.
            Stream manifestResourceStream = hjjtbdtbze.uftqgsgbtt(Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedDataReader.ResourceTables.resourceNameProvider.Invoke()));
            this.Load(manifestResourceStream);
        }

        private void Load(Stream input)
        {
            BinaryReader binaryReader = new BinaryReader(input);

            // Each section holds an Int32 count XORed with its own constant, then that many
            // values. The sections come in a fixed order: Int32, Int64, Single, Double. Reading
            // out of order would shift every later value.
            int count = binaryReader.ReadInt32() ^ unchecked(-1378831657 ^ -342491739);
            if (count > 0)
            {
                this.Int32Values = new int[count];
                // Values fill from the last index down to 0, so the stored order is reversed
                // relative to the index.
                while (--count >= 0)
                    this.Int32Values[count] = binaryReader.ReadInt32() ^ unchecked(787497335 + 68528230 ^ 54625554);
            }

            count = binaryReader.ReadInt32() ^ unchecked(~49608282 + 652175987);
            if (count > 0)
            {
                this.Int64Values = new long[count];
                while (--count >= 0)
                    this.Int64Values[count] = binaryReader.ReadInt64() ^ unchecked(-473147808 >> 4 ^ -365290093);
            }

            count = binaryReader.ReadInt32() ^ unchecked((-1576183177 ^ -138619097) + 535294114);
            if (count > 0)
            {
                this.SingleValues = new float[count];
                while (--count >= 0)
                    this.SingleValues[count] = binaryReader.ReadSingle();
            }

            count = binaryReader.ReadInt32() ^ unchecked((-65171106 ^ -654968486) - -448422506);
            if (count > 0)
            {
                this.DoubleValues = new double[count];
                while (--count >= 0)
                    this.DoubleValues[count] = binaryReader.ReadDouble();
            }
        }

        internal static Array ReadArray(Stream input)
        {
            BinaryReader binaryReader = new BinaryReader(input);
            string typeName = binaryReader.ReadString();
            // The element count is stored XORed with a constant.
            int count = binaryReader.ReadInt32() ^ (801741687 ^ 8911495);
            byte typeCode = binaryReader.ReadByte();
            // Passing true makes an unknown type name throw. This happens even for type codes 1
            // and 2, which never use elementType.
            Type elementType = Type.GetType(typeName, true);
            // Codes 1 and 2 return byte[] and char[] directly, so no per-element boxing is needed.
            if (typeCode == 1)
            {
                byte[] bytes = new byte[count];
                binaryReader.Read(bytes, 0, count);
                return bytes;
            }
            if (typeCode == 2)
                return binaryReader.ReadChars(count);
            Array array = Array.CreateInstance(elementType, count);
            EmbeddedDataReader.ResourceTables.ReadElements(typeCode, array, count, binaryReader);
            return array;
        }

        private static void ReadElements(byte typeCode, Array array, int count, BinaryReader reader)
        {
            // Each boxed value must match the array's element type exactly, or SetValue throws.
            // The type name and the type code therefore have to agree.
            for (int index = 0; index < count; index++)
            {
                object value;
                switch (typeCode)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        // An unsupported type code fails on the first element. If count is 0 the
                        // loop never runs, so this never fires.
                        throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    private delegate string NameProvider();
}
