/*
 * Runs the splash window on its own STA background thread with its own dispatcher loop, so that
 * window is pumped apart from the thread that builds the service. The constructor starts the
 * thread and returns at once. The thread stores its dispatcher, ties closing the splash to this
 * object's disposal through Anchors, and queues window creation to run once the loop starts. The
 * state helpers format the controller window's opacity, visibility and load state for log text.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.Services;

internal sealed partial class SplashWindowService : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(SplashWindowService).PrepareLogger();
    private readonly IWindowViewController splashWindowController;
    private Window window;
    private Dispatcher splashThreadDispatcher;
    private SplashWindowViewModel viewModel;

    public SplashWindowService(IFactory<WindowViewController, Window> windowFactory, IFactory<SplashWindowViewModel, IWindowViewController> viewModelFactory, IWindowViewController splashWindowController)
    {
        this.splashWindowController = splashWindowController;
            
        Log.Debug(() => "Creating splash thread, splash window state: " + DumpState());

        var splashThread = new Thread(SplashThreadAction) { Name = "eUi_SplashThread" };
        // WPF windows need a single-threaded apartment, and it must be set before Start.
        splashThread.SetApartmentState(ApartmentState.STA);
        // As a background thread, a still-running splash loop does not keep the process alive.
        splashThread.IsBackground = true;
        splashThread.Start();

        void SplashThreadAction()
        {
            try
            {
                Log.Debug("Aftermath splash thread");
                // This dispatcher is kept so other threads can post work, such as closing, onto
                // the splash thread.
                splashThreadDispatcher = Dispatcher.CurrentDispatcher;

                // Registered on Anchors, so disposing the service closes the splash window.
                Disposable.Create(() => CloseSplashWindow()).AddTo(Anchors);
                // BeginInvoke only queues the call, and it runs once Dispatcher.Run below starts
                // pumping.
                splashThreadDispatcher.BeginInvoke(new Action(() => CreateSplashWindow(windowFactory, viewModelFactory)));

                Log.Debug("Starting thread Dispatcher loop");
                // Blocks this thread until its dispatcher is shut down.
                Dispatcher.Run();
                Log.Debug("Thread Dispatcher loop completed");
            }
            catch (Exception ex)
            {
                Log.Error("Error in splash window's thread", ex);
                LogExtensions.HandleUiException(Log, ex);
            }
            finally
            {
                Log.Debug("Thread Dispatcher loop shutdown");
            }
        }
    }

    private string DumpState()
    {
        return $"{new { splashWindowController.Window.Opacity, splashWindowController.Window.IsVisible, splashWindowController.Window.IsLoaded, splashWindowController.Window.Visibility }}";
    }

    private string GetWindowStateMessage()
    {
        return "Window state: " + DumpState();
    }

    private string GetWindowStateDetails()
    {
        return "Window details: " + DumpState();
    }
}
