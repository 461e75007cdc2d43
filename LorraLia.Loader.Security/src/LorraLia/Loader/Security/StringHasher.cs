/*
 * Hashes a string into 32 bits: start from constant 538, then for each character XOR in its code
 * and multiply by constant 539, letting the product wrap past 32 bits in the default unchecked
 * context.
 */
namespace LorraLia.Loader.Security
{
    internal sealed class StringHasher
    {
        internal static uint ComputeHash(string stra)
        {
            uint crc = 0;
            // A null string yields 0, while an empty string yields constant 538 as a uint, so the
            // two hash differently.
            if (stra != null)
            {
                crc = (uint) ConstantPool.GetInt32(538);
                for (int i = 0; i < stra.Length; i++)
                {
                    crc = (crc ^ stra[i]) * (uint) ConstantPool.GetInt32(539);
                }
            }

            return crc;
        }
    }
}
