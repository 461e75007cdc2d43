/*
 * Saves a PNG screenshot of the main window into the app data directory and loads it back as a
 * bitmap. The file name is built from the current process name and id, so each running instance
 * has its own file. Loading and capture both use the path fixed in the constructor. TryLoadImage
 * returns null when the file is missing or cannot be read. CaptureMainWindow hands the path to the
 * window controller, and skips the capture while the window has no handle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using log4net;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Services
{
    internal sealed class MainWindowScreenshotService : DisposableReactiveObject, IMainWindowScreenshotService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindowScreenshotService));
        private static readonly Process Proc = Process.GetCurrentProcess();
        /// <summary>
        /// Computed once per process, so every instance of this service in the same process shares
        /// one file name.
        /// </summary>
        private static readonly string Filename = $"__background_{Proc.ProcessName}_{Proc.Id}.png";
        
        private readonly string filePath;

        public MainWindowScreenshotService(IAppArguments arguments)
        {
            filePath = Path.Combine(arguments.AppDataDirectory, Filename);
        }

        public string MainWindowImagePath => filePath;
        
        public Bitmap TryLoadImage()
        {
            if (!File.Exists(MainWindowImagePath))
            {
                return null;
            }

            try
            {
                // Image.FromFile keeps the file open while the image lives, so the data is copied
                // into a new Bitmap and the file-backed image is disposed, which lets a later
                // capture overwrite the file.
                using var fileImage = (Bitmap)Image.FromFile(MainWindowImagePath);
                return new Bitmap(fileImage);
            }
            catch (Exception e)
            {
                // Any read or decode error is logged and ends in the null return below instead of
                // reaching the caller.
                Log.Warn($"Failed to load background from file: {MainWindowImagePath}", e);
            }

            return null;
        }

        public void CaptureMainWindow(IWindowViewController windowController)
        {
            using var benchmarkTimer = new BenchmarkTimer($"Saving {Proc.ProcessName}({Proc.Id}) background image", Log);
            benchmarkTimer.Step($"Window handle: {windowController.Handle.ToHexadecimal()}");
            // A zero handle means no native window exists yet, so nothing is captured and any
            // existing file is left untouched.
            if (windowController.Handle == IntPtr.Zero)
            {
                benchmarkTimer.Step("Cancelling screenshot record - window handle is 0");
                return;
            }
            benchmarkTimer.Step($"Taking main window screenshot, window handle: {windowController.Handle}, location: {MainWindowImagePath}");
            windowController.TakeScreenshot(MainWindowImagePath);
        }
    }
}
