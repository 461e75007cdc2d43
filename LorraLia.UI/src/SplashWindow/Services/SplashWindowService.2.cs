/*
 * Shows a splash window on its own STA thread and dispatcher, separate from the owner window's
 * thread. The constructor starts that thread, which queues CreateView and then runs the dispatcher
 * loop. CreateView builds the window, its controller and view model, signals viewReady, and shows
 * the window modally. Dismiss waits on viewReady, hands the base window to the view model, and
 * marshals UiExecute onto the splash thread. Disposing the service shuts the splash dispatcher
 * down, and closing the splash window disposes the service.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.Services;

internal sealed class SplashWindowService : DisposableReactiveObject
{
    private readonly System.Windows.Window baseWindow;
    private static readonly IFluentLog Log = typeof(SplashWindowService).PrepareLogger();

    private System.Windows.Window uiWindow;
    private System.Windows.Threading.Dispatcher uiDispatcher;
    private SplashWindowViewModel splashModel;
    /// <summary>
    /// Starts unset and is set by CreateView or by the thread's finally block, whichever runs
    /// first, so Dismiss can block until the view objects exist.
    /// </summary>
    private readonly ManualResetEventSlim viewReady = new ManualResetEventSlim(false);

    public SplashWindowService(
        [NotNull] IFactory<WindowViewController, System.Windows.Window> viewControllerFactory,
        [NotNull] IFactory<SplashWindowViewModel, IWindowViewController> viewModelFactory,
        [NotNull] System.Windows.Window window)
    {
        Guard.ArgumentNotNull(window, nameof(window));

        baseWindow = window;

        Log.Debug($"Constructing new splash window, content: {GetPositionString()}");

        var thread = new Thread(RunDispatcher)
        {
            Name = "VERY SPLASSSSHH",
        };
        // WPF windows need an STA thread, and as a background thread it will not keep the process
        // alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        void RunDispatcher()
        {
            try
            {
                Log.Debug($"Ready to init the view of the mascot");
                uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // Registering the shutdown in Anchors means disposing the service ends
                // Dispatcher.Run on this thread.
                Disposable.Create(ShutdownDispatcher).AddTo(Anchors);
                // This is queued before the loop starts, so it runs as the first dispatcher
                // operation once Dispatcher.Run begins.
                uiDispatcher.BeginInvoke(CreateView);

                Log.Debug($"Init completed, initiating dispatcher loop");
                System.Windows.Threading.Dispatcher.Run();
                Log.Debug($"Dispatcher operations completed");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to init splash window", ex);
                Log.HandleUiException(ex);
            }
            finally
            {
                // This also releases any caller blocked in Dismiss when startup throws before
                // CreateView reaches its own Set.
                viewReady.Set();
                Log.Debug($"Ending the trail of blood on Splash window thread");
            }
        }

        void ShutdownDispatcher()
        {
            Log.Debug($"Shutting down splash window dispatcher");
            uiDispatcher.InvokeShutdown();
            Log.Debug($"Splash window dispatcher shutdown requested");
        }

        void CreateView()
        {
            Log.Debug($"Creating splash window view");
            uiWindow = new Views.SplashWindow();
            var mascotControler = viewControllerFactory.Create(uiWindow).AddTo(Anchors);
            splashModel = viewModelFactory.Create(mascotControler).AddTo(Anchors);
            // The event is signalled before ShowDialog because ShowDialog blocks this method until
            // the window closes.
            viewReady.Set();
            splashModel.IsVisible = true;
            uiWindow.DataContext = splashModel;
            uiWindow.Closing += OnMascotClosing;

            Log.Debug($"Showing splash window dialog");
            uiWindow.ShowDialog();
            Log.Debug($"Splash window dialog closed");
        }

        void OnMascotClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // IsActive is read before Dispose so the base window is reactivated only when the
            // splash window had focus.
            var activated = uiWindow.IsActive;
            Log.Debug($"Child window is about to close, activation tracking: {activated}");
            // Unsubscribing keeps the disposal and reactivation from running a second time.
            uiWindow.Closing -= OnMascotClosing;
            Dispose();

            // baseWindow belongs to another thread, so its Activate call must go through that
            // window's own dispatcher.
            baseWindow.Dispatcher.BeginInvoke(() =>
            {
                if (activated)
                {
                    Log.Debug($"Mascot was active at the time of closing, trying to reactivate base window");
                    baseWindow.Activate();
                }
            });
        }
    }

    /// <summary>
    /// Runs on the splash thread via Dismiss, because uiWindow can only be touched from the thread
    /// that created it.
    /// </summary>
    private void UiExecute()
    {
        Log.Debug("Ready to execute costume changes");
        uiWindow.Activate();
        splashModel.IsVisible = false;
        uiWindow.ShowInTaskbar = false;
    }


    public void Dismiss()
    {
        Log.Debug($"Executing mascot already initialized onto {GetPositionString()}");
        // Blocks the calling thread until the splash view has been created or its thread has
        // ended.
        viewReady.Wait();
        splashModel.SetWindowController(baseWindow);
        uiDispatcher.BeginInvoke(UiExecute);
    }

    public void ShowSplashWindow()
    {
        Log.Debug($"Showing mascot, content: {GetPositionString()}");
        baseWindow.ShowInTaskbar = false;
        baseWindow.ShowActivated = true;
        baseWindow.WindowStyle = WindowStyle.None;
        // WPF accepts AllowsTransparency only with WindowStyle.None and only before the window is
        // shown, so both are set ahead of Show.
        baseWindow.AllowsTransparency = true;
        baseWindow.Opacity = 0.80f;

        baseWindow.Show();
        baseWindow.Activate();

        Log.Debug($"Finished setting up mascot, content: {GetPositionString()}");
    }

    private string GetPositionString() => $"Owner: [{new { baseWindow.Opacity, baseWindow.IsVisible, baseWindow.IsLoaded, baseWindow.Visibility }}]";
}
