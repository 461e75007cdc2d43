/*
 * Shows a splash window on its own STA background thread with its own dispatcher, while the main
 * window stays on its thread. The constructor starts that thread; the thread queues creation of
 * the splash window and view model, then runs the dispatcher loop. splashReady signals that the
 * view model exists or that the thread has ended. PrepareSplash waits for that signal, gives the
 * main window to the view model and posts HideSplash to the splash dispatcher. Closing the splash
 * disposes the controller, which shuts down that dispatcher, and reactivates the main window if
 * the splash had been active.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using PoeShared;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using log4net;

namespace LorraLia.UI.SplashWindow.Services;

internal sealed class SplashWindowController : DisposableReactiveObject
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(SplashWindowController));

    private readonly Window mainWindow;
    private Window splashWindow;
    private Dispatcher splashDispatcher;
    private SplashWindowViewModel splashViewModel;
    /// <summary>
    /// Set once the view model is created, and also in the thread's finally block, so a waiter is
    /// released even when the thread fails.
    /// </summary>
    private readonly ManualResetEventSlim splashReady = new ManualResetEventSlim(false);

    public SplashWindowController(
        IFactory<WindowViewController, Window> windowViewFactory,
        IFactory<SplashWindowViewModel, IWindowViewController> viewModelFactory,
        Window mainWindow)
    {
        Guard.ArgumentNotNull(mainWindow, nameof(mainWindow));
        this.mainWindow = mainWindow;
        Log.Debug($"Initializing splash window, main window: {GetMainWindowState()}");

        var splashThread = new Thread(() =>
        {
            try
            {
                Log.Debug("Splash thread started");
                // Captured before anything else so PrepareSplash and disposal can post work to
                // this thread; PrepareSplash waits until the view model below is set.
                splashDispatcher = Dispatcher.CurrentDispatcher;
                // Disposal shuts down the splash dispatcher, which ends Dispatcher.Run below and
                // lets the thread finish.
                Disposable.Create(() =>
                {
                    Log.Debug("Shutting down splash dispatcher");
                    splashDispatcher.InvokeShutdown();
                    Log.Debug("Splash dispatcher shutdown requested");
                }).AddTo(Anchors);
                // Queued before the loop starts, so it runs as the first work item once
                // Dispatcher.Run begins.
                splashDispatcher.BeginInvoke(new Action(() =>
                {
                    Log.Debug("Creating splash window");
                    splashWindow = new Views.SplashWindow();
                    var windowController = windowViewFactory.Create(splashWindow).AddTo(Anchors);
                    // PrepareSplash waits for splashViewModel, which is only set after this runs
                    // on the splash thread.
                    splashViewModel = viewModelFactory.Create(windowController).AddTo(Anchors);
                    // The signal has to come before ShowDialog, which blocks this callback until
                    // the splash closes; placed after it, PrepareSplash would wait that long.
                    splashReady.Set();
                    splashViewModel.IsVisible = true;
                    splashWindow.DataContext = splashViewModel;
                    splashWindow.Closing += OnSplashWindowClosing;
                    Log.Debug("Showing splash window");
                    splashWindow.ShowDialog();
                    Log.Debug("Splash window dialog has ended");
                }));
                Log.Debug("Running splash dispatcher");
                // Blocks this thread until InvokeShutdown is called from disposal.
                Dispatcher.Run();
                Log.Debug("Splash dispatcher has exited");
            }
            catch (Exception e)
            {
                Log.Error("Splash thread has failed", e);
                Log.HandleUiException(e);
            }
            finally
            {
                splashReady.Set();
                Log.Debug("Splash thread has completed");
            }
        })
        {
            Name = "SplashThread"
        };
        // WPF windows require an STA thread; as a background thread it does not keep the process
        // alive.
        splashThread.SetApartmentState(ApartmentState.STA);
        splashThread.IsBackground = true;
        splashThread.Start();
    }

    public void PrepareSplash()
    {
        Log.Debug($"Preparing splash window, main window: {GetMainWindowState()}");
        splashReady.Wait();
        // Called on the caller's thread, after the wait guarantees the view model was created.
        splashViewModel.SetApplicationWindow(mainWindow);
        // HideSplash touches the splash window, so it must run on the splash thread's dispatcher.
        splashDispatcher.BeginInvoke(new Action(HideSplash));
    }

    private void OnSplashWindowClosing(object sender, CancelEventArgs e)
    {
        // Activity is read before disposal and passed to the main window's dispatcher, because the
        // main window belongs to another thread.
        var wasActive = splashWindow.IsActive;
        Log.Debug($"Splash window is closing, was active: {wasActive}");
        splashWindow.Closing -= OnSplashWindowClosing;
        Dispose();
        mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (wasActive)
            {
                Log.Debug("Activating main window");
                mainWindow.Activate();
            }
        }));
    }

    public void ShowOwnerWindow()
    {
        Log.Debug($"Showing main window: {GetMainWindowState()}");
        mainWindow.ShowInTaskbar = false;
        mainWindow.ShowActivated = true;
        mainWindow.WindowStyle = WindowStyle.None;
        mainWindow.AllowsTransparency = true;
        // Shown fully transparent and out of the taskbar, so the main window is live and activated
        // without being seen. WPF only allows AllowsTransparency to change before a window is
        // first shown.
        mainWindow.Opacity = 0;
        mainWindow.Show();
        mainWindow.Activate();
        Log.Debug($"Main window is shown: {GetMainWindowState()}");
    }

    private string GetMainWindowState()
    {
        var state = new { mainWindow.Opacity, mainWindow.IsVisible, mainWindow.IsLoaded, mainWindow.Visibility };
        return $"{state}";
    }

    private void HideSplash()
    {
        Log.Debug("Hiding splash window");
        // Runs on the splash thread. Whether the window actually disappears depends on how the
        // view model handles IsVisible.
        splashWindow.Activate();
        splashViewModel.IsVisible = false;
        splashWindow.ShowInTaskbar = false;
    }
}
