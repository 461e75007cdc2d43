using System;
using System.IO;
using System.Reflection;
using System.Threading;

internal sealed class AssemblyResolver
{
    private static Assembly resolvedAssembly;
    private static object syncRoot;
    private static int registered;
    private static string[] resourceNames;
    private static AssemblyResolver.StringLookup lookup;

    static AssemblyResolver()
    {
        AssemblyResolver.syncRoot = new object();
        AssemblyResolver.lookup = new AssemblyResolver.StringLookup(AssemblyResolver.GetLookupString);
    }

    public static void RegisterResourceResolver()
    {
        // This fast check avoids taking the lock once the handler is registered. The second check
        // under the lock stops two threads from both subscribing.
        if ((AssemblyResolver.registered == 0 ? 0 : 1) != 0)
            return;
        try
        {
            Monitor.Enter(AssemblyResolver.syncRoot);
            if ((AssemblyResolver.registered == 0 ? 0 : 1) == 0)
            {
                AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(AssemblyResolver.OnResourceResolve);
                AssemblyResolver.registered = 1;
            }
        }
        finally
        {
            Monitor.Exit(AssemblyResolver.syncRoot);
        }
    }

    public static string GetLookupString(int key)
    {
        char[] charArray = "\u007FtbCT".ToCharArray();
        int index = charArray.Length;
        while (--index >= 0)
        {
            // The key is folded into the mask, so the same stored text decodes differently for
            // each key.
            charArray[index] = (char)(charArray[index] ^ 141 ^ key);
        }
        return new string(charArray);
    }

    public static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
    {
        return AssemblyResolver.FindAssembly(args.Name);
    }

    private static Assembly FindAssembly(string name)
    {
        // This is a double-checked load. If the resource is missing or loading fails,
        // resourceNames stays null and every later resolve request tries again.
        if (AssemblyResolver.resourceNames == null)
        {
            Monitor.Enter(AssemblyResolver.syncRoot);
            try
            {
                if (AssemblyResolver.resourceNames == null)
                {
                    Stream manifestResourceStream = typeof(AssemblyResolver).Assembly
                        .GetManifestResourceStream(AssemblyResolver.lookup.Invoke(159));
                    if (manifestResourceStream != null)
                        AssemblyResolver.resolvedAssembly = AssemblyResolver.LoadEmbeddedAssembly(manifestResourceStream);
                }
            }
            catch
            {
            }
            finally
            {
                Monitor.Exit(AssemblyResolver.syncRoot);
            }
        }

        if (AssemblyResolver.resourceNames == null)
            return (Assembly)null;

        string[] names = AssemblyResolver.resourceNames;
        for (int index = 0; index < names.Length; index++)
        {
            // Names match case-insensitively. Every listed name resolves to the same single
            // embedded assembly.
            if (string.Equals(name, names[index], StringComparison.OrdinalIgnoreCase))
                return AssemblyResolver.resolvedAssembly;
        }
        return (Assembly)null;
    }

    private static Assembly LoadEmbeddedAssembly(Stream input)
    {
        BinaryReader binaryReader = new BinaryReader(hjjtbdtbze.uftqgsgbtt(input));

        // Layout: masked name count, then each name as a length-prefixed string masked with 3796,
        // then the masked assembly length and the raw assembly bytes.
        int count = binaryReader.ReadInt32() ^ 676731537;
        string[] names = new string[count];
        for (int index = 0; index < count; index++)
        {
            string encoded = binaryReader.ReadString();
            char[] charArray = new char[encoded.Length];
            for (int position = 0; position < charArray.Length; position++)
            {
                charArray[position] = (char)(encoded[position] ^ 3796);
            }
            names[index] = new string(charArray);
        }
        // The names are published before the assembly bytes are read.
        AssemblyResolver.resourceNames = names;

        int length = binaryReader.ReadInt32() ^ 1416642319;
        byte[] rawAssembly = new byte[length];
        binaryReader.Read(rawAssembly, 0, length);
        return Assembly.Load(rawAssembly);
    }

    public AssemblyResolver()
    {
    }

    private delegate string StringLookup(int key);
}
