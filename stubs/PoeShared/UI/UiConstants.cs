// Stand-in for the maker's PoeShared library (not served by any registry): the short pause a dialog
// makes between steps, and the delay the UI throttles its updates by.
using System;

namespace PoeShared.UI;

public static class UiConstants
{
    public static readonly TimeSpan ArtificialVeryShortDelay = TimeSpan.FromMilliseconds(100);
    public static readonly TimeSpan UiThrottlingDelay = TimeSpan.FromMilliseconds(250);
}
