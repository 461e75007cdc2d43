/*
 * Runs a splash window on its own background STA thread with a private WPF dispatcher. The
 * constructor starts that thread, which queues window creation and then blocks in Dispatcher.Run
 * until shutdown. Disposing the controller through Anchors triggers the cleanup delegate, which
 * closes the window, disposes the view model and stops the dispatcher so the thread ends. Show
 * reveals the window through the injected view controller unless the caller reports it as already
 * loaded.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.Services;

internal sealed partial class SplashWindowController : DisposableReactiveObject
{
    private static readonly IFluentLog Log = typeof(SplashWindowController).PrepareLogger();

    private readonly IWindowViewController viewController;
    private Window window;
    private Dispatcher dispatcher;
    private SplashWindowViewModel viewModel;

    public SplashWindowController(
        IFactory<WindowViewController, Window> windowFactory,
        IFactory<SplashWindowViewModel, IWindowViewController> viewControllerFactory,
        IWindowViewController viewController)
    {
        this.viewController = viewController;
        Log.Debug(() => $"[UI.Performance] Starting splash screen initialization, {SplashWindowDebugInfo}");
        var startupThread = new Thread(
            () =>
            {
                try
                {
                    Log.Debug($"[UI.Performance] Initializing dispatcher");
                    dispatcher = Dispatcher.CurrentDispatcher;

                    // Declared as null before the disposable is created, so the disposable calls
                    // whatever delegate is assigned below when Anchors is disposed; disposal
                    // before that assignment does nothing.
                    Action cleanup = null;
                    Disposable
                        .Create(() => cleanup?.Invoke())
                        .AddTo(Anchors);
                       
                    cleanup = () =>
                    {
                        try
                        {
                            Log.Debug($"[UI.Performance] Splash screen cleanup: closing window {SplashWindowDebugInfo}");
                            Execute(() => viewController?.Close());
                            Log.Debug($"[UI.Performance] Splash screen cleanup: Disposing viewmodel");
                            // Both this call and the shutdown below use BeginInvoke at the same
                            // priority and this one is queued first, so the view model is disposed
                            // before the dispatcher stops.
                            this.dispatcher.BeginInvoke(() => viewModel?.Dispose());
                            Log.Debug($"[UI.Performance] Splash screen cleanup completed, stopping dispatcher");
                            CommandManager.InvalidateRequerySuggested();
                            this.dispatcher.BeginInvoke(() =>
                            {
                                Dispatcher.ExitAllFrames();
                                Dispatcher.CurrentDispatcher.InvokeShutdown();
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Warn("[UI.Performance] Exception occured on cleanup", ex);
                        }
                    };

                    // Queued before Dispatcher.Run, so window creation is the first work done once
                    // the message loop starts on this thread.
                    dispatcher.BeginInvoke(() => InitializeWindow(windowFactory, viewControllerFactory));
             
                    Log.Debug($"[UI.Performance] Invoke......");
                    // Blocks this thread processing messages until InvokeShutdown in the cleanup
                    // stops the dispatcher, after which the following log line runs.
                    Dispatcher.Run();
                    Log.Debug($"[UI.Performance] Dispatcher thread exited...");
                }  
                catch (Exception ex)
                {
                    Log.Error("[UI.Performance] Splash screen dispatchter exception", ex);
                    Log.HandleUiException(ex);
                }
                finally
                {
                    Log.Debug($"[UI.Performance] Splash screen dispatcher thread exited");
                }
            })
        {
            Name = "SplashScreen"
        };
        // WPF windows need a single-threaded apartment; as a background thread it also will not
        // keep the process alive when the foreground threads end.
        startupThread.SetApartmentState(ApartmentState.STA);
        startupThread.IsBackground = true;
        startupThread.Start();
    }

    /// <summary>
    /// Formats an anonymous object, so the log text lists each window property by name with its
    /// current value.
    /// </summary>
    private string SplashWindowDebugInfo =>
        $"{new { viewController.Window.Opacity, viewController.Window.IsVisible, viewController.Window.IsLoaded, viewController.Window.Visibility } }";

    public void Show(bool isLoaded)
    {
        Log.Debug($"[UI.Performance] Trying to show SplashWindow early, isLoaded: {isLoaded}");
        // When the window is already loaded, no show call is made and the request is only logged.
        if (!isLoaded)
        {
            viewController.Show();
        }
        else
        {
            Log.Debug($"[UI.Performance] Already loaded, nothing to reveal");
        }
    }
}
