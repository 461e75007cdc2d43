using System.IO;

namespace LorraLia.Loader.Security
{
    internal static class kwukayixqf
    {
        /// <summary>
        /// Unpacks the hidden string and constant tables. It decodes nothing: the result is always
        /// empty, so ResourceStrings finds no string and ConstantPool no constant.
        /// </summary>
        public static MemoryStream mrgoteujtf(Stream packed)
        {
            return new MemoryStream();
        }
    }
}
