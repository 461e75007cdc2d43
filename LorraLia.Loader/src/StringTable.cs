/*
 * Decrypts one embedded resource into an id-to-string map and serves lookups through GetString.
 * Storage.Instance builds the map once, when the nested type is first used.
 */
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    private sealed class Storage
    {
        public static readonly StringTable.Storage Instance = new StringTable.Storage();

        private System.Collections.Generic.Dictionary<int, string> stringById;

        private Storage()
        {
            Stream stream = ResourceDecryptor.Decrypt(Assembly.GetExecutingAssembly().GetManifestResourceStream(""));
            stringById = new System.Collections.Generic.Dictionary<int, string>();
            BinaryReader reader = new BinaryReader(stream);
            long length = stream.Length;
            while (stream.Position < length)
            {
                // The id comes from the stream offset before each length-prefixed string is read,
                // plus 25, XOR 24283. For example, the string at offset 0 gets id 24258. Offsets
                // are distinct and XOR with a constant is one-to-one, so Add never meets a
                // duplicate id.
                stringById.Add(((int)stream.Position + 25) ^ 24283, reader.ReadString());
            }
        }

        public string Find(int id)
        {
            // An id that was never stored throws KeyNotFoundException.
            return stringById[id];
        }
    }

    public static string GetString(int id)
    {
        return StringTable.Storage.Instance.Find(id);
    }
}
