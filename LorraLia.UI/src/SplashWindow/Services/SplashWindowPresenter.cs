/*
 * Runs the splash window on its own STA background thread with a separate WPF dispatcher, while
 * the application window stays on the creating thread. The constructor starts that thread, which
 * queues creation of the splash window, its view controller and its view model. It then shows the
 * window as a modal dialog inside its own dispatcher loop. ShowSplashScreen marshals the
 * visibility change onto the splash dispatcher. Closing the splash window disposes the presenter,
 * which shuts that dispatcher down, and then re-activates the application window on its own
 * dispatcher if the splash had focus.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using LorraLia.UI.SplashWindow.Views;
using JetBrains.Annotations;
using log4net;
using PoeShared;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.Services
{
    [UsedImplicitly]
    internal sealed class SplashWindowPresenter : DisposableReactiveObject
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SplashWindowPresenter));
        /// <summary>
        /// Owned by the constructing thread; HideSplashScreen touches it directly, so that method
        /// must run on this window's thread.
        /// </summary>
        private readonly Window applicationWindow;

        /// <summary>
        /// Assigned on the splash thread; other threads reach it only through
        /// splashWindowUiDispatcher.
        /// </summary>
        private Window splashWindow;
        private Dispatcher splashWindowUiDispatcher;
        private SplashWindowViewModel splashWindowViewModel;

        public SplashWindowPresenter(
            [NotNull] IFactory<WindowViewController, Window> windowViewControllerFactory,
            [NotNull] IFactory<SplashWindowViewModel, IWindowViewController> splashViewModelFactory,
            [NotNull] Window applicationWindow)
        {
            Guard.ArgumentNotNull(applicationWindow, nameof(applicationWindow));

            this.applicationWindow = applicationWindow;
            Log.Debug($"Creating window {DescribeApplicationWindow()}");

            var uiThread = new Thread(() =>
            {
                try
                {
                    Log.Debug("Splash screen thread started");
                    // CurrentDispatcher creates the dispatcher for this new thread, and it is
                    // stored so other threads can post work onto the splash thread.
                    splashWindowUiDispatcher = Dispatcher.CurrentDispatcher;

                    // Tying the shutdown to Anchors means disposing the presenter stops this
                    // dispatcher, which lets Dispatcher.Run return and the thread end.
                    Disposable
                        .Create(() =>
                        {
                            Log.Debug("Shutting down splash screen Dispatcher");
                            splashWindowUiDispatcher.InvokeShutdown();
                            Log.Debug("Shutdown splash screen Dispatcher");
                        })
                        .AddTo(Anchors);

                    // Queued rather than run directly, so it executes once Dispatcher.Run below
                    // starts pumping messages.
                    splashWindowUiDispatcher.BeginInvoke((Action) delegate
                    {
                        Log.Debug("Creating splash window instance");

                        splashWindow = new Views.SplashWindow();
                        var windowViewController = windowViewControllerFactory.Create(splashWindow).AddTo(Anchors);
                        splashWindowViewModel = splashViewModelFactory.Create(windowViewController).AddTo(Anchors);

                        // Starts hidden; ShowSplashScreenInternal sets it to true later.
                        splashWindowViewModel.IsVisible = false;
                        splashWindow.DataContext = splashWindowViewModel;
                        
                        splashWindow.Closing += OnWindowClosing;

                        Log.Debug("Starting dispatcher loop");
                        // ShowDialog runs a nested message loop until the window closes, so the
                        // next log line runs only after closing.
                        splashWindow.ShowDialog();
                        Log.Debug("Stopped dispatcher loop");
                    });

                    Log.Debug($"Starting splash screen dispatcher Dispatcher.Run()");
                    // Pumps messages until InvokeShutdown is called by the Anchors disposable.
                    Dispatcher.Run();
                    Log.Debug($"Ended splash screen dispatcher loop Dispatcher.Run()");
                }
                catch (Exception ex)
                {
                    Log.Error("Encountered an exception", ex);
                    Log.HandleUiException(ex);
                }
                finally
                {
                    Log.Debug("Exiting splash screen thread");
                }
            }) {IsBackground = true, Name = "LorraLia: Initializing Splash Screen", };
            // WPF windows require an STA thread, and IsBackground keeps this thread from holding
            // the process open.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        public void ShowSplashScreen()
        {
            Log.Debug($"Showing splash screen event, app window: {DescribeApplicationWindow()}");
            // Runs on the caller's thread and needs the splash thread to have created the view
            // model already; before that, splashWindowViewModel is still null.
            splashWindowViewModel.SetApplicationWindow(applicationWindow);
            
            // BeginInvoke returns at once, and the splash window is touched only on its owning
            // thread.
            splashWindowUiDispatcher.BeginInvoke(
                new Action(ShowSplashScreenInternal));
        }

        private void ShowSplashScreenInternal()
        {
            Log.Debug($"Showing splash screen internal");
            splashWindow.Activate();
            splashWindowViewModel.IsVisible = true;
            
            splashWindow.ShowInTaskbar = true;
        }
        
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Read here on the splash thread, where IsActive may be accessed, and carried into the
            // delegate that runs on the application window's dispatcher.
            var isActivated = splashWindow.IsActive;
            Log.Debug($"Window is closing, is active: {isActivated}");
            // Unsubscribing first makes the handler run only once per window.
            splashWindow.Closing -= OnWindowClosing;
            // Disposes Anchors, including the view model and controller, and shuts down the splash
            // dispatcher.
            Dispose();
            applicationWindow.Dispatcher.BeginInvoke((Action) delegate
            {
                if (isActivated)
                {
                    Log.Debug($"Activating applicationwindow");
                    applicationWindow.Activate();
                }
            });
        }

        public void HideSplashScreen()
        {
            Log.Debug($"Closing splash screen event, app window: {DescribeApplicationWindow()}");
            applicationWindow.ShowInTaskbar = false;
            applicationWindow.ShowActivated = true;
            applicationWindow.WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only with WindowStyle.None and only before the window
            // is first shown, which is why both are set ahead of Show.
            applicationWindow.AllowsTransparency = true;
            // With opacity 0 and no taskbar entry, the window is shown and activated but stays
            // invisible.
            applicationWindow.Opacity = 0;
            applicationWindow.Show();
            applicationWindow.Activate();
            Log.Debug($"Closed splash screen event, app window: {DescribeApplicationWindow()}");
        }

        private string DescribeApplicationWindow()
        {
            // An anonymous type's ToString prints each property name and value, for example "{
            // Opacity = 0, IsVisible = True, ... }".
            return string.Format(
                "window state: {0}",
                new { applicationWindow.Opacity, applicationWindow.IsVisible, applicationWindow.IsLoaded, applicationWindow.Visibility });
        }
    }
}
