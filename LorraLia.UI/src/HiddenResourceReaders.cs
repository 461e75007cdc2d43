// Stand-in for the obfuscator's hidden-resource stream readers that no file holds (hjjtbdtbze, the
// resource unpacker AssemblyResolver and EmbeddedDataReader call, and toormievbz, the decompressor
// ResourceStreamDecryptor calls). They decode nothing: the unpacker gives an empty stream and the
// decompressor writes nothing, so no hidden resource, assembly or constant is read.
using System.IO;

internal static class hjjtbdtbze
{
    public static Stream uftqgsgbtt(Stream input)
    {
        return Stream.Null;
    }
}

internal static class toormievbz
{
    public static void xiidncaezs(Stream input, Stream output)
    {
    }
}
