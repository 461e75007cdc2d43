// Stand-in for the shortid library (not served by any registry): short random ids drawn from an
// alphabet that the caller may set. Digits and special characters of the alphabet are left out
// unless the caller asks for them.
using System;
using System.Linq;
using shortid.Configuration;

namespace shortid;

public static class ShortId
{
    private static string characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_";

    public static void SetCharacters(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("The alphabet must not be empty", nameof(value));
        }

        characters = new string(value.Distinct().ToArray());
    }

    public static string Generate(bool useNumbers, bool useSpecial, int length)
    {
        return Generate(new GenerationOptions(useNumbers, useSpecial, length));
    }

    public static string Generate(GenerationOptions options)
    {
        if (options.Length <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.Length, "Length must be positive");
        }

        var alphabet = characters
            .Where(x => char.IsAsciiDigit(x) ? options.UseNumbers : char.IsLetter(x) || options.UseSpecialCharacters)
            .ToArray();
        if (alphabet.Length == 0)
        {
            throw new InvalidOperationException($"No character of '{characters}' fits the options");
        }

        return new string(Enumerable.Range(0, options.Length).Select(_ => alphabet[Random.Shared.Next(alphabet.Length)]).ToArray());
    }
}
