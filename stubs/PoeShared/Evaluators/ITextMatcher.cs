// Stand-in for the maker's PoeShared library (not served by any registry): tells whether a text
// matches a filter, with or without regard to case.
namespace PoeShared.Evaluators;

public interface ITextMatcher
{
    bool IsMatch(string filter, string text, bool matchCase);
}
