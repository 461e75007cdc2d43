// Joins the obfuscated names of the crypto library that was merged into this part to the
// BouncyCastle.Cryptography package. Each name is joined where its use shows the member.
global using kwukayivsh = Org.BouncyCastle.Security.SecureRandom;
global using kwukayivzs = Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;
global using kwukayivzt = Org.BouncyCastle.Crypto.AsymmetricKeyParameter;
global using kwukayiwad = Org.BouncyCastle.Crypto.IAsymmetricCipherKeyPairGenerator;
global using kwukayiwba = Org.BouncyCastle.Crypto.KeyGenerationParameters;
// Use shows only a parameterless generator that takes plain KeyGenerationParameters (EC, RSA and
// Ed25519 all fit); EC, the key type of the licence library this part copies, is taken.
global using kwukayiwnd = Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace LorraLia.Loader.Security
{
    internal static class BouncyCastleBindings
    {
        extension(SecureRandom)
        {
            public static SecureRandom awhgmbnbsg(string algorithm) => SecureRandom.GetInstance(algorithm);

            public static byte[] awhgmbnbsi(int length) => SecureRandom.GetNextBytes(new SecureRandom(), length);
        }

        public static void uqbhgjucgo(this SecureRandom random, byte[] seed) => random.SetSeed(seed);

        public static void ugtfkdrkmw(this IAsymmetricCipherKeyPairGenerator generator, KeyGenerationParameters parameters) => generator.Init(parameters);

        public static AsymmetricCipherKeyPair ugtfkdrkmx(this IAsymmetricCipherKeyPairGenerator generator) => generator.GenerateKeyPair();

        public static Asn1Object yvgewttouj(this SubjectPublicKeyInfo info) => info.ToAsn1Object();

        public static byte[] ivlcwbbhdp(this Asn1Object value) => value.GetDerEncoded();
    }

    internal static class kwukayivsf
    {
        public static byte[] lgsdjplbdx(string algorithm, char[] passPhrase, byte[] salt, int iterationCount, AsymmetricKeyParameter key)
            => PrivateKeyFactory.EncryptKey(algorithm, passPhrase, salt, iterationCount, key);

        public static AsymmetricKeyParameter lgsdjplbdt(char[] passPhrase, byte[] encryptedKey) => PrivateKeyFactory.DecryptKey(passPhrase, encryptedKey);
    }

    internal static class kwukayivsg
    {
        public static AsymmetricKeyParameter egxrkphhbr(byte[] keyInfo) => PublicKeyFactory.CreateKey(keyInfo);
    }

    internal static class kwukayivmm
    {
        public static SubjectPublicKeyInfo ixwrbhwycr(AsymmetricKeyParameter key) => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key);
    }

    internal static class kwukayixgt
    {
        // Use shows a PBE algorithm identifier for PrivateKeyFactory.EncryptKey, not which one;
        // the PKCS#12 triple-DES scheme of the licence library this part copies is taken.
        public static readonly DerObjectIdentifier aguyhefnyo = PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc;
    }
}
