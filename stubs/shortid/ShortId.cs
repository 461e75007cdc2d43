// Stand-in for the shortid library (not served by any registry): short random ids drawn from an
// alphabet that the caller may set.
using System;
using System.Linq;

namespace shortid;

public static class ShortId
{
    private static string characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static void SetCharacters(string value)
    {
        characters = value;
    }

    public static string Generate(bool useNumbers, bool useSpecial, int length)
    {
        var alphabet = characters + (useNumbers ? "0123456789" : string.Empty) + (useSpecial ? "-_" : string.Empty);
        alphabet = new string(alphabet.Distinct().ToArray());
        return new string(Enumerable.Range(0, length).Select(_ => alphabet[Random.Shared.Next(alphabet.Length)]).ToArray());
    }
}
