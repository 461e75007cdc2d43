// Stand-in for the maker's PoeShared library (not served by any registry): the short pause a
// dialog makes between steps, so the user sees each one happen.
using System;

namespace PoeShared.UI;

public static class UiConstants
{
    public static readonly TimeSpan ArtificialVeryShortDelay = TimeSpan.FromMilliseconds(100);
}
