// Stand-in for the maker's PoeShared library (not served by any registry): a string matcher over
// a predicate.
using System;

namespace PoeShared.Native;

public sealed class StringMatcher : IStringMatcher
{
    private readonly Func<string, bool> isMatch;

    public StringMatcher(Func<string, bool> isMatch)
    {
        this.isMatch = isMatch;
    }

    public bool IsMatch(string value) => isMatch(value);
}
