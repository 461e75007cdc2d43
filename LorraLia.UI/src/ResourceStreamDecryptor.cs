/*
 * Turns a packed resource stream into a MemoryStream that can be read from the start. A masked
 * header is unmasked and then names the cipher, key and flags. Depending on the flags, the rest of
 * the stream is decrypted, passed to toormievbz.xiidncaezs, or copied as it is.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal sealed class ResourceStreamDecryptor
{
	public static Stream Decrypt(Stream source)
	{
		var reader = new BinaryReader(source);
		int headerLength = reader.ReadUInt16();
		var header = new byte[headerLength];
		reader.Read(header, 0, headerLength);
		int maskLength = reader.ReadByte();
		var mask = new byte[maskLength];
		reader.Read(mask, 0, mask.Length);
		// The mask repeats over the header: with a 4-byte mask, header byte 5 is XORed with
		// mask[1].
		for (var i = 0; i < headerLength; i++)
		{
			header[i] = (byte)(header[i] ^ mask[i % maskLength]);
		}

		byte flags;
		SymmetricAlgorithm algorithm;
		using (var headerReader = new BinaryReader(new MemoryStream(header, false)))
		{
			// Skips the length-prefixed string that leads the header.
			headerReader.ReadString();
			flags = headerReader.ReadByte();
			var algorithmType = headerReader.ReadByte();
			var keySource = headerReader.ReadByte();
			int keyLength = headerReader.ReadByte();
			var key = new byte[keyLength];
			headerReader.Read(key, 0, keyLength);
			// A key source of 64 or more takes keyLength bytes from the assembly's public key,
			// starting at keySource plus 12; a null public key throws.
			if (keySource >= 64)
			{
				var publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
				if (publicKey == null)
				{
					throw new InvalidOperationException();
				}
				Buffer.BlockCopy(publicKey, keySource + 12, key, 0, keyLength);
			}
			else
			{
				headerReader.Read(key, 0, keyLength);
			}

			Type algorithmClass = null;
			switch (algorithmType)
			{
				case 1:
					algorithmClass = typeof(DES);
					break;
				case 2:
					algorithmClass = typeof(Aes);
					break;
				case 3:
					algorithmClass = typeof(TripleDES);
					break;
				case 4:
					algorithmClass = typeof(Rijndael);
					break;
				case 5:
					algorithmClass = typeof(RC2);
					break;
			}

			// An algorithm id outside 1 to 5 leaves algorithmClass null, so this call throws. The
			// mask doubles as the IV, so its length must match the cipher's block size.
			algorithm = (SymmetricAlgorithm)algorithmClass.InvokeMember("Create", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
			algorithm.IV = mask;
			algorithm.Key = key;
		}

		var result = new MemoryStream();
		// Bit 2 selects decryption, and inside it bit 1 picks toormievbz.xiidncaezs over a plain
		// copy. Without bit 2, only a flags value of exactly 1 takes that path.
		if ((flags & 2) != 0)
		{
			using (var cryptoStream = new CryptoStream(reader.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
			{
				if ((flags & 1) != 0)
				{
					toormievbz.xiidncaezs(cryptoStream, result);
				}
				else
				{
					CopyStream(cryptoStream, result);
				}
			}
		}
		else if (flags == 1)
		{
			toormievbz.xiidncaezs(reader.BaseStream, result);
		}
		else
		{
			CopyStream(reader.BaseStream, result);
		}

		// Rewinds the result so the caller reads from its start.
		result.Position = 0L;
		return result;
	}

	public static void CopyStream(Stream source, Stream destination)
	{
		// Copies in chunks until Read returns 0, which marks the end of the source.
		var buffer = new byte[81920];
		int read;
		while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
		{
			destination.Write(buffer, 0, read);
		}
	}
}
