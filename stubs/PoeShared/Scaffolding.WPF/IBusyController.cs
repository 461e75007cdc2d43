// Stand-in for the maker's PoeShared library (not served by any registry): something that can be
// marked busy; it stays busy while any handle returned by Busy is undisposed.
using System;

namespace PoeShared.Scaffolding.WPF;

public interface IBusyController
{
    bool IsBusy { get; }

    IDisposable Busy();
}
