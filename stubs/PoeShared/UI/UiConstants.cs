// Stand-in for the maker's PoeShared library (not served by any registry): the delays the UI
// throttles its updates by.
using System;

namespace PoeShared.UI;

public static class UiConstants
{
    public static readonly TimeSpan UiThrottlingDelay = TimeSpan.FromMilliseconds(250);
}
