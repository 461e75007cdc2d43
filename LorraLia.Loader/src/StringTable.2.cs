/*
 * Serves strings by numeric id from a table read once from an embedded resource, whose name is
 * produced at run time by TransformChars. The table is built before the first lookup. Each
 * GetString call is then a dictionary lookup that throws for an unknown id.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    public static string GetString(int id)
    {
        return StringTable.ResourceStringTable.Instance.Lookup(id);
    }

    public static string TransformChars(int seed)
    {
        var array = "äÚËûÂ".ToCharArray();
        // Each character is XORed with 141 and the seed, walking from the last character to the
        // first.
        for (var index = array.Length; index-- > 0; array[index] = (char) (array[index] ^ 141 ^ seed))
            ;
        return new string(array);
    }

    private sealed class ResourceStringTable
    {
        private static readonly StringTable.StringTransform Transform = StringTable.TransformChars;
        public static readonly StringTable.ResourceStringTable Instance = new StringTable.ResourceStringTable();
        private Dictionary<int, string> strings;

        private ResourceStringTable()
        {
            var resourceStream = EmbeddedResourceReader.eqnnrbdwyq(Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.ResourceStringTable.Transform(0)));
            var binaryReader = new BinaryReader(resourceStream);
            this.strings = new Dictionary<int, string>();
            var length = resourceStream.Length;
            while (resourceStream.Position < length)
                this.strings.Add(((int) resourceStream.Position + 2) ^ 28794, binaryReader.ReadString());
        }

        public string Lookup(int id)
        {
            return this.strings[id];
        }
    }

    private delegate string StringTransform(int seed);
}
