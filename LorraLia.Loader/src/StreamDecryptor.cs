/*
 * Unpacks a stream into a rewound MemoryStream. A clear prefix carries an XOR-masked header
 * followed by its mask. The unmasked header gives flags, an algorithm selector and key bytes. The
 * remaining input is then decrypted, inflated, or both, according to flag bits, or copied as is
 * through Copy.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal sealed class StreamDecryptor
{
    #region Methods

    public static Stream Decrypt(Stream input)
    {
        var reader = new BinaryReader(input);
        int length = reader.ReadUInt16();
        var data = new byte[length];
        reader.Read(data, 0, length);
        int seedsLength = reader.ReadByte();
        var seeds = new byte[seedsLength];
        reader.Read(seeds, 0, seeds.Length);
        // Each header byte is XORed with the mask, which repeats cyclically; with a three-byte
        // mask, byte 4 uses seeds[1]. A zero mask length with a nonzero header length throws
        // DivideByZeroException.
        for (int i = 0, code; i < length; i++)
        {
            code = data[i];
            {
                code ^= seeds[i % seedsLength];
            }
            data[i] = (byte)code;
        }

        byte flags = 0;
        SymmetricAlgorithm symmetricAlgorithm = null;
        byte keyLength = 0, ivLength = 0;
        int seedLen = 0;
        byte[] seed = null;
        using (var br = new BinaryReader(new MemoryStream(data, false)))
        {
            br.ReadString();
            flags = br.ReadByte();
            ivLength = br.ReadByte();
            keyLength = br.ReadByte();
            seedLen = br.ReadByte();
            seed = new byte[seedLen];
            br.Read(seed, 0, seedLen);
            // From 64 up, the key comes from the executing assembly's public key at offset
            // keyLength + 12, overwriting the bytes just read; otherwise a second seedLen run from
            // the header replaces them.
            if (keyLength >= 64)
            {
                var key = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (key == null)
                {
                    throw new InvalidOperationException();
                }
                Buffer.BlockCopy(key, keyLength + 12, seed, 0, seedLen);
            }
            else
            {
                br.Read(seed, 0, seedLen);
            }
            Type symAlgType = null;
            // The byte read into ivLength selects the algorithm; any value outside 1 to 5 leaves
            // no type, so setting IV below throws NullReferenceException.
            switch (ivLength)
            {
                case 1:
                    symAlgType = typeof(DES);
                    break;
                case 2:
                    symAlgType = typeof(Aes);
                    break;
                case 3:
                    symAlgType = typeof(TripleDES);
                    break;
                case 4:
                    symAlgType = typeof(Rijndael);
                    break;
                case 5:
                    symAlgType = typeof(RC2);
                    break;
            }
            symmetricAlgorithm = (SymmetricAlgorithm)symAlgType?.InvokeMember("Create",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
            // The XOR mask doubles as the IV, so its length must suit the chosen algorithm's block
            // size.
            symmetricAlgorithm.IV = seeds;
            symmetricAlgorithm.Key = seed;
        }
        var memoryStream = new MemoryStream();
        if ((flags & 2) != 0)
        {
            // Reads the rest of input after the prefix; disposing the CryptoStream also closes
            // input.
            using var decryptStream = new CryptoStream(input, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read);
            
            {
                if ((flags & 1) != 0)
                {
                    InflateHelper.CopyStream(decryptStream, memoryStream);
                }
                else
                {
                    Copy(decryptStream, memoryStream);
                }
            }
        }
        else
        {
            // Matches the whole flags value, so only exactly 1 inflates; 5, for instance, is
            // copied raw.
            switch (flags)
            {
                case 1:
                    InflateHelper.CopyStream(input, memoryStream);
                    break;
                default:
                    Copy(input, memoryStream);
                    break;
            }
        }
        memoryStream.Position = 0;
        return memoryStream;
    }

    public static void Copy(Stream input, Stream output)
    {
        // Copies in 81920-byte chunks until Read returns 0, so output holds everything from
        // input's current position onward.
        var buffer = new byte[81920];
        int len;

        while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, len);
        }
    }

    #endregion
}
