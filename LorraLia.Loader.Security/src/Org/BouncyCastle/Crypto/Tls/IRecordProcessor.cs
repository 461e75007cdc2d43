/*
 * Declares a handler for one record, given its content type and the bytes at buf[off] through
 * buf[off + len - 1].
 */
using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Tls
{
	internal interface IRecordProcessor
	{
		void ProcessRecord(int contentType, byte[] buf, int off, int len);
	}
}
