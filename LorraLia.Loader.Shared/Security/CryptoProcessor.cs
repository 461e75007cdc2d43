// Stand-in for the decryptor of licensed (encrypted) modules, which no file of the first commit
// holds. It decrypts nothing: every call fails, so no licensed module is loaded. The paths that rest
// on it: LicensedModuleLoader.LoadEncryptedModule and LoadEncryptedCompressedModule.
using System;

namespace LorraLia.Loader.Shared.Security;

internal sealed class CryptoProcessor : ICryptoProcessor
{
    public byte[] Decrypt(string key, byte[] data)
    {
        throw new NotSupportedException("Licensed modules cannot be decrypted by this build");
    }
}
