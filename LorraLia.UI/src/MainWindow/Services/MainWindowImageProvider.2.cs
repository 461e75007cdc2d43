/*
 * Keeps a picture of the main window as a PNG in the app data directory. AttachWindow hooks the
 * window's Closing event to TakeMainWindowScreenshot, which writes the file through the window
 * controller. On a later start, LoadMainWindowImage or CaptureSnapshot reads that file back as an
 * in-memory bitmap. Both return null when the file is missing or unreadable, so callers must
 * handle null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Services
{
    internal sealed class MainWindowImageProvider : DisposableReactiveObject, IMainWindowImageProvider, IWindowSnapshotProvider
    {
        private static readonly IFluentLog Log = typeof(MainWindowImageProvider).PrepareLogger();
        private static readonly Process CurrentProcess = System.Diagnostics.Process.GetCurrentProcess();

        private static readonly string MainWindowImageFileName = @"MainWindowIcon.png";

        private readonly string mainWindowImagePath;

        public MainWindowImageProvider(IAppArguments appArguments)
        {
            // The arguments object must also implement IAppConfig. Otherwise this cast throws
            // during construction.
            var appConfig = (IAppConfig)appArguments;
            this.mainWindowImagePath = Path.Combine(appConfig.AppDataDirectory, MainWindowImageFileName);
        }

        public string MainWindowImagePath => mainWindowImagePath;

        public Bitmap LoadMainWindowImage()
        {
            if (!File.Exists(MainWindowImagePath))
                return null;
            try
            {
                using (var bitmap = (Bitmap)Image.FromFile(MainWindowImagePath))
                {
                    // Creating memory copy of the bitmap to not to lock the file
                    return new Bitmap(bitmap);
                }
            }
            catch (Exception e)
            {
                // Any load error, such as a corrupt or unreadable file, is logged as a warning and
                // swallowed. The method then falls through to return null.
                Log.Warn("Failed to load bitmap from file: " + MainWindowImagePath, e);
            }
            return null;
        }

        /// <summary>
        /// The main window's picture is saved when it closes and shown on the next start.
        /// </summary>
        public void AttachWindow(IWindowViewController windowViewController)
        {
            // The handler runs on every Closing event, so each close attempt rewrites the image
            // file.
            windowViewController.Window.Closing += (_, _) => TakeMainWindowScreenshot(windowViewController);
        }

        public Bitmap CaptureSnapshot() => LoadMainWindowImage();

        public void TakeMainWindowScreenshot(IWindowViewController windowController)
        {
            // The benchmark timer logs each step under the process name and id. Because it is in a
            // using block, disposal closes the timing even on the early return below.
            using (var benchmark = new BenchmarkTimer(string.Format(@"Generating image from window, process = {0}/{1}", CurrentProcess.ProcessName, CurrentProcess.Id), Log))
            {
                benchmark.Step(@"Window handle = " + windowController.Handle.ToHexadecimal());
                // A zero handle means there is no native window to capture. Nothing is written,
                // and any image saved earlier stays as it is.
                if (windowController.Handle == IntPtr.Zero)
                {
                    benchmark.Step(@"Skipping taking screenshot since handle is empty");
                    return;
                }

                benchmark.Step($@"Taking screenshot for window with handle {windowController.Handle}, path = {MainWindowImagePath}");
                windowController.TakeScreenshot(MainWindowImagePath);
            }
        }
    }
}
