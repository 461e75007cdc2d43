// Stand-in for the maker's PoeShared library (not served by any registry): a text matches when it
// contains the filter.
using System;

namespace PoeShared.Evaluators;

public sealed class PlainTextMatcher : ITextMatcher
{
    public bool IsMatch(string filter, string text, bool matchCase)
    {
        return text != null && text.Contains(filter ?? string.Empty, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }
}
