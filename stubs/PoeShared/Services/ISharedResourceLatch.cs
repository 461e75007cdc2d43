// Stand-in for the maker's PoeShared library (not served by any registry): a latch that is busy
// while any handle returned by Rent is undisposed.
using System;
using System.ComponentModel;

namespace PoeShared.Services;

public interface ISharedResourceLatch : INotifyPropertyChanged
{
    bool IsBusy { get; }

    IDisposable Rent();
}
