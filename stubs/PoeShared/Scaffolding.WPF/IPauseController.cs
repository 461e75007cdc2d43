// Stand-in for the maker's PoeShared library (not served by any registry): something that can be
// paused; it stays paused while any handle returned by Pause is undisposed.
using System;

namespace PoeShared.Scaffolding.WPF;

public interface IPauseController
{
    bool IsPaused { get; }

    IDisposable Pause();
}
