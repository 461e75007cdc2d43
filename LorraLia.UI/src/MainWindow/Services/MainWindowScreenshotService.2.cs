/*
 * Keeps a PNG screenshot of the main window in the application data directory. At construction it
 * loads the last saved file, if there is one, into LastImage. UpdateScreenshotOf later writes a
 * new capture to the same path through the window controller, timing each step with a benchmark
 * timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using LorraLia.UI.Core.Services;
using LorraLia.UI.MainWindow.ViewModels;
using log4net;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.UI.MainWindow.Services
{
    internal sealed class MainWindowScreenshotService : DisposableReactiveObject, IMainWindowScreenshotService
    {
        private readonly string screenShotPath;

        private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindowScreenshotService));
        private static readonly Process CurrentProcess = Process.GetCurrentProcess();
        private static readonly string MainWindowScreenshotFilename = "main-window.png";
        private readonly Bitmap lastImage;

        public MainWindowScreenshotService(IAppArguments appArguments)
        {
            screenShotPath = Path.Combine(appArguments.AppDataDirectory, MainWindowScreenshotFilename);
            if (File.Exists(MainWindowImagePath))
            {
                try
                {
                    // The file is opened only long enough to copy it. The new Bitmap keeps the
                    // pixels, and disposing tmp releases the file so a later capture can overwrite
                    // it. On any failure the warning is logged and LastImage stays null.
                    using var tmp = (Bitmap) Image.FromFile(MainWindowImagePath);
                    lastImage = new Bitmap(tmp);
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to load {MainWindowImagePath}", e);
                }
            }
        }

        public string MainWindowImagePath => screenShotPath;

        /// <summary>
        /// Set only in the constructor, so it reflects the file as it was at startup, not captures
        /// taken afterwards.
        /// </summary>
        public Bitmap LastImage => lastImage;

        public void UpdateScreenshotOf(IWindowViewController window)
        {
            using var performanceTimer = new BenchmarkTimer($"Capture main window screenshot of {CurrentProcess.ProcessName} (PID: {CurrentProcess.Id})", Log);
            performanceTimer.Step($"Capture main window starter, handle: {window.Handle.ToHexadecimal()}");
            // A zero handle means there is no window to capture, so nothing is written and the
            // existing file is kept.
            if (window.Handle == IntPtr.Zero)
            {
                performanceTimer.Step($"Window handle is zero, skipping screenshot");
                return;
            }
            performanceTimer.Step($"Starting screenshot of window {window.Handle}, saving image to {MainWindowImagePath}");
            window.TakeScreenshot(MainWindowImagePath);
        }
    }
}
