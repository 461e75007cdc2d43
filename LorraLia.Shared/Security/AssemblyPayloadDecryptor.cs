// Stand-in for the decryptor of encrypted module payloads (AssemblyPayloadDecryptor), which no file
// of the first commit holds. It decrypts nothing: every call fails, so no encrypted module is
// loaded. The paths that rest on it: AssemblyLoader.LoadModuleFromFile and LoadModuleFromFileLazy.
using System;

namespace LorraLia.Shared.Security;

public sealed class AssemblyPayloadDecryptor
{
    public byte[] DecryptBytes(string assemblyName, byte[] data)
    {
        throw new NotSupportedException($"Module {assemblyName} cannot be decrypted by this build");
    }
}
