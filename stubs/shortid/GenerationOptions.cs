// Stand-in for the shortid library (not served by any registry): what an id is made of and how
// long it is.
namespace shortid.Configuration;

public class GenerationOptions
{
    public GenerationOptions(bool useNumbers = true, bool useSpecial = false, int length = 8)
    {
        UseNumbers = useNumbers;
        UseSpecialCharacters = useSpecial;
        Length = length;
    }

    public bool UseNumbers { get; }

    public bool UseSpecialCharacters { get; }

    public int Length { get; }
}
