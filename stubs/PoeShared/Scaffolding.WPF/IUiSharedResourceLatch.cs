// Stand-in for the maker's PoeShared library (not served by any registry): the application's
// pause and busy latch, shared by the UI; Latch holds both.
using System;
using System.ComponentModel;

namespace PoeShared.Scaffolding.WPF;

public interface IUiSharedResourceLatch : IPauseController, IBusyController, INotifyPropertyChanged
{
    IDisposable Latch();

    IDisposable Rent();
}
