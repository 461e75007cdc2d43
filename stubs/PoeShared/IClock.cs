// Stand-in for the maker's PoeShared library (not served by any registry): the current time, so
// that callers can be given another clock.
using System;

namespace PoeShared;

public interface IClock
{
    DateTime UtcNow { get; }

    DateTime Now { get; }
}
