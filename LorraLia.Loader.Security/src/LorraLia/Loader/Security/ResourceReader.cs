namespace LorraLia.Loader.Security {
  internal sealed class ResourceReader {
    private delegate string ResourceNameProvider ();

    public static int GetInt32At (int index) {
      return ResourceData.Instance.int32Values[index];
    }

    public static long GetInt64At (int index) {
      return ResourceData.Instance.int64Values[index];
    }

    public static float GetSingleAt (int index) {
      return ResourceData.Instance.singleValues[index];
    }

    public static double GetDoubleAt (int index) {
      return ResourceData.Instance.doubleValues[index];
    }

    public static System.Array DeserializeArray (byte[] data) {
      using (System.IO.MemoryStream stream = ResourceStreamHelper.Unpack(new System.IO.MemoryStream(data))) {
        return ResourceData.ReadObject(stream);
      }
    }

    public static string DecodeString () {
      char[] chars = "âÍñÐ".ToCharArray();
      for (int index = chars.Length - 1; index >= 0; index--) {
        // Each character is XORed with the same key, so the reverse loop order does not affect the
        // result.
        chars[index] = (char) (chars[index] ^ 131);
      }
      return new string(chars);
    }

    private sealed class ResourceData {
      private static readonly ResourceReader.ResourceNameProvider nameProvider;
      public static readonly ResourceReader.ResourceData Instance;
      internal int[] int32Values;
      internal long[] int64Values;
      internal float[] singleValues;
      internal double[] doubleValues;

      static ResourceData () {
        // nameProvider must be assigned before Instance, because the ResourceData constructor
        // invokes it; swapping these lines makes that call hit a null delegate.
        nameProvider = new ResourceReader.ResourceNameProvider(ResourceReader.DecodeString);
        Instance = new ResourceReader.ResourceData();
      }

      private ResourceData () {
        System.IO.MemoryStream stream = ResourceStreamHelper.Unpack(System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof (ResourceReader.ResourceData)).Assembly.GetManifestResourceStream(nameProvider.Invoke()));
        Load(stream);
      }

      private void Load (System.IO.Stream input) {
        System.IO.BinaryReader reader = new System.IO.BinaryReader(input);

        // Each section is a masked Int32 count followed by that many values. A count of zero or
        // less leaves the array null, so the matching GetXxxAt then throws NullReferenceException.
        int count = reader.ReadInt32() ^ 1414396056;
        if (count > 0) {
          int32Values = new int[count];
          // Filling runs from the last index down, so the first value in the stream lands at the
          // highest index. The writer must emit values in reverse.
          for (int index = count - 1; index >= 0; index--) {
            int32Values[index] = reader.ReadInt32() ^ 1978932018;
          }
        }

        count = reader.ReadInt32() ^ 875030329;
        if (count > 0) {
          int64Values = new long[count];
          for (int index = count - 1; index >= 0; index--) {
            // The mask is an Int32 constant widened to long, so only the low 32 bits of each value
            // are flipped.
            int64Values[index] = reader.ReadInt64() ^ 1233842159;
          }
        }

        count = reader.ReadInt32() ^ 1357469625;
        if (count > 0) {
          singleValues = new float[count];
          for (int index = count - 1; index >= 0; index--) {
            // Single and double values are stored unmasked, unlike the integer sections.
            singleValues[index] = reader.ReadSingle();
          }
        }

        count = reader.ReadInt32() ^ 745657264;
        if (count > 0) {
          doubleValues = new double[count];
          for (int index = count - 1; index >= 0; index--) {
            doubleValues[index] = reader.ReadDouble();
          }
        }
      }

      internal static System.Array ReadObject (System.IO.MemoryStream input) {
        System.IO.BinaryReader reader = new System.IO.BinaryReader((System.IO.Stream) input);
        string typeName = reader.ReadString();
        int length = reader.ReadInt32() ^ 2031271594;
        byte elementKind = reader.ReadByte();
        // throwOnError is true, so an unresolvable type name throws even for kinds 1 and 2, which
        // never use elementType.
        System.Type elementType = System.Type.GetType(typeName, true);

        if (elementKind == 1) {
          byte[] bytes = new byte[length];
          // Read may return fewer than length bytes; any unread tail of the array stays zero.
          reader.Read(bytes, 0, length);
          return bytes;
        }

        if (elementKind == 2) {
          // ReadChars decodes with the reader's default UTF-8 encoding and returns a shorter array
          // if the stream ends early.
          return reader.ReadChars(length);
        }

        System.Array result = System.Array.CreateInstance(elementType, length);
        ReadElements(elementKind, result, length, reader);
        return result;
      }

      private static void ReadElements (byte elementKind, System.Array target, int count, System.IO.BinaryReader reader) {
        for (int index = 0; index < count; index++) {
          object value;
          switch (elementKind) {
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
              throw new System.InvalidOperationException();
          }
          // The boxed value must match the array's element type exactly. For example, kind 6 into
          // a long[] throws rather than widening.
          target.SetValue(value, index);
        }
      }
    }
  }
}
