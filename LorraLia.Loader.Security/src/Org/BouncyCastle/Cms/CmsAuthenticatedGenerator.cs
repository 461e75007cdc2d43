/*
 * Declares internal contracts for CMS processing: reading content under a content key, supplying
 * raw key bytes, turning a content key into recipient info with a random source, and building
 * signer info from a digest.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Cms
{
    internal interface IRecipientDecryptor
    {
        AlgorithmIdentifier Algorithm { get; }

        object CryptoObject { get; }

        CmsReadable CreateContentReader(KeyParameter contentKey);
    }

    internal interface IKeyBytesSource
    {
        byte[] GetKeyBytes();
    }

    internal interface IRecipientInfoGenerator
    {
        RecipientInfo GenerateRecipientInfo(KeyParameter contentKey, SecureRandom random);
    }

	internal interface ISignerInfoGenerator
	{
		/// <summary>
		/// Takes a digest that the caller has already computed, not the content itself.
		/// </summary>
		SignerInfo GenerateSignerInfo(DerObjectIdentifier contentType, AlgorithmIdentifier digestAlgorithm,
			byte[] calculatedDigest);
	}
}
