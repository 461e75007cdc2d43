// Stand-in for the maker's PoeShared library (not served by any registry): a rule that a string
// (a window title) matches.
namespace PoeShared.Native;

public interface IStringMatcher
{
    bool IsMatch(string value);
}
