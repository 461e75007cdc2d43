// Stand-in for the maker's PoeShared library (not served by any registry): argument checks.
using System;

namespace PoeShared;

public static class Guard
{
    public static void ArgumentNotNull(object argument, string argumentName)
    {
        if (argument == null)
        {
            throw new ArgumentNullException(argumentName);
        }
    }
}
