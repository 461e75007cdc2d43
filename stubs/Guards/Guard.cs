// Stand-in for Guards (not served by any registry): the argument check that LorraLia.UI's files importing
// `Guards` call.
using System;

namespace Guards;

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
