/*
 * Produces short ids through the shortid library. The constructor limits the library-wide alphabet
 * to digits and ASCII letters, and each Next call returns a nine-character id.
 */
using LorraLia.Shared.Services;
using shortid;

namespace LorraLia.UI.Core.Services
{
    internal sealed class ShortIdGenerator : IUniqueIdGenerator 
    {
        public ShortIdGenerator()
        {
            ShortId.SetCharacters("0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ");
        }

        public string Next()
        {
            return ShortId.Generate(useNumbers: true, useSpecial: false, length: 9);
        }
    }
}
