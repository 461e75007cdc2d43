/*
 * Declares a factory that builds a DRBG seeded from a supplied entropy source.
 */
using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Prng
{
	internal interface IDrbgFactory
	{
		Drbg.ISP80090Drbg CreateDrbg(IEntropySource entropySource);
	}
}
