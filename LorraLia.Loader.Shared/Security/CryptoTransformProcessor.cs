// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System;
using System.Security.Cryptography;
using System.Text;

namespace LorraLia.Loader.Shared.Security;

/// <summary>
/// Hashes a password before it is sent to the hub (SHA-256, hex).
/// </summary>
internal sealed class CryptoTransformProcessor : ICryptoTransformProcessor
{
    public string ComputeHash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
    }
}
