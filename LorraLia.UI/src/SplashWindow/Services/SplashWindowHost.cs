/*
 * Shows a splash window on its own STA background thread with its own dispatcher loop, separate
 * from the main window's thread. The constructor logs the main window's state, then starts the
 * thread. The thread captures its dispatcher, registers a cleanup in Anchors that closes the
 * window on that thread, and queues creation of the view and view model before it runs the loop.
 * The fields window, dispatcher and viewModel are written on the view thread. Disposing the host
 * disposes Anchors, which posts the close and releases the view's controller and view model.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LorraLia.UI.SplashWindow.ViewModels;
using log4net;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;

namespace LorraLia.UI.SplashWindow.Services
{
    internal sealed partial class SplashWindowHost : DisposableReactiveObject
    {
        private static readonly IFluentLog Log = typeof(SplashWindowHost).PrepareLogger();
        private readonly IWindowViewController controller;
        private readonly IFactory<WindowViewController, Window> viewFactory;
        private readonly IFactory<SplashWindowViewModel, IWindowViewController> viewModelFactory;
        
        private Window window;
        private Dispatcher dispatcher;
        private SplashWindowViewModel viewModel;

        public SplashWindowHost(
            IFactory<WindowViewController, Window> viewFactory,
            IFactory<SplashWindowViewModel, IWindowViewController> viewModelFactory,
            IWindowViewController controller)
        {
            this.controller = controller;
            this.viewFactory = viewFactory;
            this.viewModelFactory = viewModelFactory;

            Log.Debug(() => $"Splash window, initial state: {GetWindowState()}");

            var thread = new Thread(InitializeViewThread)
            {
                Name = "Shell Error Handler Thread",
            };
            // WPF windows need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive once the main threads end.
            thread.IsBackground = true;
            thread.Start();
        }

        private void InitializeViewThread()
        {
            try
            {
                Log.Debug("Initializing ErrorHandler");
                // CurrentDispatcher creates a dispatcher bound to this new thread.
                dispatcher = Dispatcher.CurrentDispatcher;

                // Disposal can come from any thread, so the close is posted to the view thread at
                // Send priority; window is still null if disposal comes before the view model has
                // been built.
                Disposable.Create(() => dispatcher?.BeginInvoke(DispatcherPriority.Send,
                        () =>
                        {
                            if (window == null)
                            {
                                return;
                            }

                            window.Close(); 
                            window.Dispatcher?.BeginInvoke(window.Close); 
                        }))
                    .AddTo(Anchors);
                
                // Queued rather than called, so it runs once Dispatcher.Run starts pumping
                // messages.
                dispatcher.BeginInvoke(new Action(() => viewModel = InitializeViewModel()));
                
                Log.Debug("Running UI Thread");
                // Blocks until this thread's dispatcher is shut down.
                Dispatcher.Run();
                Log.Debug("Exited UI Thread");
            }
            catch (Exception ex)
            {
                Log.Error("Error in FatalException Handler thread", ex);
                // Catching here keeps an exception from escaping the thread, which in .NET would
                // end the process.
                PoeShared.LogExtensions.HandleUiException(Log, ex);
            }
            finally
            {
                Log.Debug("Quit");
            }
        }

        /// <summary>
        /// Runs on the view thread: makes the splash view with its controller and view model, and
        /// shows it.
        /// </summary>
        private SplashWindowViewModel InitializeViewModel()
        {
            window = new Views.SplashWindow();
            var windowController = viewFactory.Create(window).AddTo(Anchors);
            var result = viewModelFactory.Create(windowController).AddTo(Anchors);
            // The splash takes the main window's place, read on the main window's thread.
            controller.Window.Dispatcher.BeginInvoke(() => result.SetApplicationWindow(controller.Window));
            window.DataContext = result;
            window.Show();
            return result;
        }

        private string GetWindowState()
        {
            // Reads the main window's properties from the calling thread; the anonymous type's
            // ToString prints each name with its value.
            return $"{new { controller.Window.Opacity, controller.Window.IsVisible, controller.Window.IsLoaded, controller.Window.Visibility }}";
        }
    }
}
