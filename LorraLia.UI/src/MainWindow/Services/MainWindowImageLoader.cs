/*
 * Saves a picture of the main window to a fixed file in the app data folder when the window
 * closes. A later call loads that file back into memory as a bitmap. A missing or unreadable file
 * gives null instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Services;

internal sealed class MainWindowImageLoader : DisposableReactiveObject, IWindowSnapshotProvider
{
    private static readonly IFluentLog Log = typeof(MainWindowImageLoader).PrepareLogger();
    private static readonly Process Process = System.Diagnostics.Process.GetCurrentProcess();
    private static readonly string FileNameCopy = "MainWindowBackground_tmp.png";

    private readonly string mainWindowImagePath;

    public MainWindowImageLoader(IAppArguments appArguments)
    {
        // The file name is fixed, so each save overwrites the previous picture.
        mainWindowImagePath = Path.Combine(appArguments.AppDataDirectory, FileNameCopy);
    }

    public string MainWindowImagePath => mainWindowImagePath;

    /// <summary>
    /// When the given window closes, saves its picture, which CaptureSnapshot loads on the next
    /// start.
    /// </summary>
    public void AttachWindow(IWindowViewController windowViewController)
    {
        // The handler is never detached, so it saves a picture each time this window raises
        // Closing.
        windowViewController.Window.Closing += (_, _) => windowViewController.TakeScreenshot(MainWindowImagePath);
    }

    public Bitmap? CaptureSnapshot()
    {
        if (!File.Exists(MainWindowImagePath))
        {
            return null;
        }

        try
        {
            // Image.FromFile keeps the file locked until the image is disposed. Copying it into a
            // new Bitmap and then disposing the original frees the file, so the next Closing can
            // overwrite it. A cast failure, for an image that is not a Bitmap, is caught below.
            using var image = (Bitmap)Image.FromFile(MainWindowImagePath);
            return new Bitmap(image);
        }
        catch (Exception e)
        {
            // Any failure, such as a corrupt or partly written file, is logged and then falls
            // through to null.
            Log.Warn($"Failed to load main window image from '{MainWindowImagePath}'", e);
        }

        return null;
    }
}
