// Stand-in for the maker's PoeShared library (not served by any registry): whether a tracked window
// is the active (foreground) one.
using System.ComponentModel;

namespace PoeShared.Native;

public interface IWindowTracker : INotifyPropertyChanged
{
    bool IsActive { get; }
}
