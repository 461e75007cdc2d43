// Stand-in for the maker's PoeShared library (not served by any registry): ends the program by
// shutting the WPF application down on its own thread (raising Application.Exit); called while
// the application is already shutting down, it does nothing more. IsLoaded turns true when the
// application's main window has loaded.
using System.Windows;
using PoeShared.Scaffolding;

namespace PoeShared.Services;

public sealed class ApplicationAccessor : DisposableReactiveObject, IApplicationAccessor
{
    private bool isLoaded;

    public ApplicationAccessor()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender == Application.Current?.MainWindow)
            {
                IsLoaded = true;
            }
        }));
    }

    public bool IsLoaded
    {
        get => isLoaded;
        private set => RaiseAndSetIfChanged(ref isLoaded, value);
    }

    public void Exit()
    {
        var application = Application.Current;
        application.Dispatcher.Invoke(() => application.Shutdown());
    }
}
