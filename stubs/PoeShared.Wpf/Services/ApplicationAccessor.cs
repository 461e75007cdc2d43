// Stand-in for the maker's PoeShared library (not served by any registry): ends the program by
// shutting the WPF application down on its own thread (raising Application.Exit); called while
// the application is already shutting down, it does nothing more.
using System.Windows;

namespace PoeShared.Services;

public sealed class ApplicationAccessor : IApplicationAccessor
{
    public void Exit()
    {
        var application = Application.Current;
        application.Dispatcher.Invoke(() => application.Shutdown());
    }
}
