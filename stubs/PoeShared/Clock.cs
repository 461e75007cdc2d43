// Stand-in for the maker's PoeShared library (not served by any registry): the system clock.
using System;

namespace PoeShared;

public sealed class Clock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;

    public DateTime Now => DateTime.Now;
}
