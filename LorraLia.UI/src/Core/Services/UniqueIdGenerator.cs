/*
 * Returns six-character ids from the static ShortId generator, whose alphabet the constructor
 * resets to the lowercase English letters.
 */
using LorraLia.Shared.Services;
using shortid;

namespace LorraLia.UI.Core.Services
{
    internal sealed class UniqueIdGenerator : IUniqueIdGenerator
    {
        public UniqueIdGenerator()
        {
            ShortId.SetCharacters("abcdefghijklmnopqrstuvwxyz");
        }

        public string Next()
        {
            return ShortId.Generate(true, false, 6);
        }
    }
}
