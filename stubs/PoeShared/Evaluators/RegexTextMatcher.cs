// Stand-in for the maker's PoeShared library (not served by any registry): a text matches when the
// filter, read as a regular expression, finds a match in it; a filter that is no valid expression
// matches nothing.
using System;
using System.Text.RegularExpressions;

namespace PoeShared.Evaluators;

public sealed class RegexTextMatcher : ITextMatcher
{
    public bool IsMatch(string filter, string text, bool matchCase)
    {
        if (text == null)
        {
            return false;
        }

        try
        {
            return Regex.IsMatch(text, filter ?? string.Empty, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
