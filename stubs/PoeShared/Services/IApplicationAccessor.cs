// Stand-in for the maker's PoeShared library (not served by any registry): ends the program, and
// tells whether its main window has loaded.
using System.ComponentModel;

namespace PoeShared.Services;

public interface IApplicationAccessor : INotifyPropertyChanged
{
    bool IsLoaded { get; }

    void Exit();
}
