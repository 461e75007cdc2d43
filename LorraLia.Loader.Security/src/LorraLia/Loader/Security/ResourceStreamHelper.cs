using System.IO;

namespace LorraLia.Loader.Security
{
    internal static class ResourceStreamHelper
    {
        /// <summary>
        /// Unpacks the hidden value table of ResourceReader. It decodes nothing: the result is always
        /// empty, so ResourceReader holds no value.
        /// </summary>
        public static MemoryStream Unpack(Stream packed)
        {
            return new MemoryStream();
        }
    }
}
