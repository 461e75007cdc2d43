/*
 * Converts keys and secrets to and from Base64 text. EncryptString draws a fresh salt and passes
 * the secret's characters, the salt, constant 57 and the key to kwukayivsf.lgsdjplbdx. ParseKey
 * reverses this with the same secret, and ExportKey and ImportKey move a key to and from Base64 of
 * its encoded bytes.
 */
using System;
using System.Security.Cryptography;

namespace LorraLia.Loader.Security
{
    internal static class LicenseCrypto
    {
        private static readonly string algorithmId = kwukayixgt.aguyhefnyo.Id;

        public static string EncryptString(kwukayivzt key, string secret)
        {
            // The salt length and the value passed to awhgmbnbsi both come from constant 30, and
            // the salt is filled anew on each call.
            byte[] salt = new byte[ConstantPool.GetInt32(30)];
            kwukayivsh rnd = kwukayivsh.awhgmbnbsg(ResourceStrings.GetString(140530));
            rnd.uqbhgjucgo(kwukayivsh.awhgmbnbsi(ConstantPool.GetInt32(30)));

            rnd.NextBytes(salt);

            byte[] bytesOut = kwukayivsf.lgsdjplbdx(algorithmId, secret.ToCharArray(), salt, ConstantPool.GetInt32(57), key);
            return Convert.ToBase64String(bytesOut);
        }

        public static kwukayivzt ParseKey(string text, string secret)
        {
            // The secret must match the one used by EncryptString; malformed Base64 makes
            // FromBase64String throw FormatException.
            return kwukayivsf.lgsdjplbdt(secret.ToCharArray(), Convert.FromBase64String(text));
        }

        public static string ExportKey(kwukayivzt key)
        {
            return Convert.ToBase64String(kwukayivmm.ixwrbhwycr(key).yvgewttouj().ivlcwbbhdp());
        }

        public static kwukayivzt ImportKey(string text)
        {
            return kwukayivsg.egxrkphhbr(Convert.FromBase64String(text));
        }
    }
}
