/*
 * Wraps a generated key pair: Encrypt protects a secret with the private key through
 * LicenseCrypto, and GetPublicKey exports only the public key as Base64.
 */
using System.Security.Cryptography;

namespace LorraLia.Loader.Security
{
    public class LicenseKeyPair
    {
        private readonly kwukayivzs keyPair;

        internal LicenseKeyPair(kwukayivzs pair)
        {
            keyPair = pair;
        }

        public string Encrypt(string secret)
        {
            return LicenseCrypto.EncryptString(keyPair.Private, secret);
        }


        public string GetPublicKey()
        {
            return LicenseCrypto.ExportKey(keyPair.Public);
        }
    }
}
