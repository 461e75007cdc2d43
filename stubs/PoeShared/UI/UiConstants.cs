// Stand-in for the maker's PoeShared library (not served by any registry): the delays the UI
// throttles its updates by, and the short pause a dialog makes between steps.
using System;

namespace PoeShared.UI;

public static class UiConstants
{
    public static readonly TimeSpan UiThrottlingDelay = TimeSpan.FromMilliseconds(250);

    public static readonly TimeSpan ArtificialVeryShortDelay = TimeSpan.FromMilliseconds(100);
}
