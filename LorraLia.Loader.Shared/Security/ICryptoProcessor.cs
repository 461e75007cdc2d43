// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Security;

/// <summary>
/// Decrypts a licensed module with the key its licence carries.
/// </summary>
public interface ICryptoProcessor
{
    byte[] Decrypt(string key, byte[] data);
}
