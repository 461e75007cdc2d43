/*
 * Runs a splash window on a separate STA thread with its own dispatcher, while the owner window
 * stays on the caller's thread. The constructor starts that thread, which stores its dispatcher,
 * queues creation of the window, controller and view model, and then pumps messages until shut
 * down. Show blocks on the initialized event until that creation has run, then places the nearly
 * invisible owner at the splash position and activates the splash on its own thread. Close makes
 * the owner fully transparent and borderless before showing and activating it. Disposing Anchors
 * disposes the controller and view model and shuts the splash dispatcher down.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using LorraLia.UI.SplashWindow.Views;
using log4net;
using PoeShared;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.Services
{
    internal sealed class SplashWindowService : DisposableReactiveObject
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SplashWindowService));

        private readonly Window windowOwner;
        private Window window;
        private Dispatcher dispatcher;
        private SplashWindowViewModel viewModel;
        /// <summary>
        /// Set once window and viewModel exist, and again in the thread's finally block, so a
        /// waiter in Show is released even if the thread ends early.
        /// </summary>
        private readonly ManualResetEventSlim initialized = new ManualResetEventSlim(false);

        public SplashWindowService(IFactory<WindowViewController, Window> windowControllerFactory, IFactory<SplashWindowViewModel, IWindowViewController> viewModelFactory, Window windowOwner)
        {
            Guard.ArgumentNotNull(windowOwner, nameof(windowOwner));
            this.windowOwner = windowOwner;
            Log.Debug("Initializing..." + DumpState());

            var thread = new Thread(MainThreadProc)
            {
                Name = $"{nameof(SplashWindowService)} thread",
            };
            // WPF windows must be created on an STA thread, and as a background thread it does not
            // keep the process alive on exit.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true; 
            thread.Start();

            void MainThreadProc()
            {
                try
                {
                    Log.Debug("Starting dispatch thread");

                    // The dispatcher and window fields are set on the splash thread, so Show
                    // waits until that thread has created them.
                    dispatcher = Dispatcher.CurrentDispatcher;
                    
                    // Disposing Anchors calls InvokeShutdown, which makes Dispatcher.Run below
                    // return and lets the thread end.
                    Disposable.Create(() => 
                    {
                        Log.Debug("Terminating main thread");
                        dispatcher.InvokeShutdown(); 
                        Log.Debug("Main thread terminated");
                    }).AddTo(Anchors);
                    
                    // This work is only queued here and runs once Dispatcher.Run starts pumping
                    // messages.
                    dispatcher.BeginInvoke(new Action(
                        () =>
                        {
                            window = new LorraLia.UI.SplashWindow.Views.SplashWindow();
                            var controller = windowControllerFactory.Create(window).AddTo(Anchors);
                            viewModel = viewModelFactory.Create(controller).AddTo(Anchors);
                            viewModel.IsVisible = true;
                            window.DataContext = viewModel;
                            window.Closing += WindowOnClosing;
                            // This is set before ShowDialog because ShowDialog blocks until the
                            // splash closes, and Show would otherwise wait that long.
                            initialized.Set();
                            Log.Debug("Showing window...");
                            window.ShowDialog();
                            Log.Debug("Window was closed");
                        }));

                    Log.Debug("Dispatching thread started");
                    Dispatcher.Run();
                    Log.Debug("Dispatching thread finished");
                }
                catch (Exception ex)
                {
                    Log.Error("Error occured in SplashWindow main thread", ex);
                }
                finally
                {
                    initialized.Set();
                    Log.Debug("SplashWindow main thread finished");
                }
            } 
        }

        public void Show()
        {
            Log.Debug($"Showing splash window...{DumpState()}");
            // Waits for the splash thread, since viewModel and dispatcher are assigned there.
            initialized.Wait();
            
            // Opacity 0.01 keeps the owner barely visible, and it takes the splash window's
            // position and size from the view model.
            windowOwner.Opacity = 0.01;
            windowOwner.Left = viewModel.Left;
            windowOwner.Top = viewModel.Top;
            windowOwner.Width = viewModel.Width;
            windowOwner.Height = viewModel.Height;
            windowOwner.ShowInTaskbar = true;
            
            // The splash window belongs to the splash thread's dispatcher, so it must be activated
            // there.
            dispatcher.BeginInvoke(new Action(ActivateWindow));
        }

        /// <summary>
        /// Runs on the splash thread while the splash closes, and unsubscribes itself so it runs at
        /// most once. If the splash had focus, focus is handed to the owner through the owner's own
        /// dispatcher.
        /// </summary>
        private void WindowOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var isActive = window.IsActive;
            Log.Debug($"Owner window got closed, is active: {isActive}");

            window.Closing -= WindowOnClosing;
            if (isActive)
            {
                Log.Debug("Activating splash window");
                windowOwner.Dispatcher.BeginInvoke(new Action(ActivateOwnerWindow));
            }
        }

        /// <summary>
        /// The splash window is not closed here. The owner is made fully transparent and
        /// borderless, removed from the taskbar, then shown and activated.
        /// </summary>
        public void Close()
        {
            Log.Debug($"Closing splash window...{DumpState()}");
            windowOwner.ShowInTaskbar = false;
            windowOwner.ShowActivated = true;
            windowOwner.WindowStyle = WindowStyle.None;
            windowOwner.AllowsTransparency = true;
            windowOwner.Opacity = 0.0;
            windowOwner.Show();
            windowOwner.Activate();
            Log.Debug($"Closed splash window...{DumpState()}");
        }

        /// <summary>
        /// Calls Close directly when already on the window's thread, and otherwise invokes it
        /// synchronously at Send priority on that window's dispatcher.
        /// </summary>
        private static void CloseWindow(Window window)
        {
            if (window == null)
            {
                return;
            }

            if (window.Dispatcher.CheckAccess())
            {
                window.Close();
            }
            else
            {
                window.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart(window.Close));
            }
        }

        private string DumpState()
        {
            // Formats the owner's opacity, visibility and loaded state as an anonymous object, for
            // the log lines.
            return $" Opacity:{new { windowOwner.Opacity, windowOwner.IsVisible, windowOwner.IsLoaded, windowOwner.Visibility }})";
        }

        private void ActivateWindow()
        {
            Log.Debug("Activating splash window...");
            window.Activate();
            // The view model is marked not visible right after the splash window is activated.
            viewModel.IsVisible = false;
        }

        private void ActivateOwnerWindow()
        {
            windowOwner.Activate();
        }
    }
}
