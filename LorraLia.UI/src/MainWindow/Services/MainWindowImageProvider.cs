/*
 * Reads an optional bitmap for the main window from a fixed file name in the app data directory.
 * It returns null when the file is missing or cannot be loaded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Services;

internal sealed class MainWindowImageProvider : DisposableReactiveObject, IMainWindowImageProvider, INotifyPropertyChanged {
    private static readonly IFluentLog Log = typeof(MainWindowImageProvider).PrepareLogger();
    private static readonly Process CurrentProcess = Process.GetCurrentProcess();
    private static readonly string MainWindowImageFileName = "LorraLia-MainWindowImage.bmp";
    private readonly string mainWindowImagePath;

    public MainWindowImageProvider(IAppArguments appArguments) {
        // The cast means the supplied arguments must also implement IAppConfig, or construction
        // throws InvalidCastException.
        mainWindowImagePath = Path.Combine(((IAppConfig)appArguments).AppDataDirectory, MainWindowImageFileName);
    }

    public string MainWindowImagePath => mainWindowImagePath;

    public Bitmap LoadImage() {
        if (!File.Exists(MainWindowImagePath)) {
            return null;
        }
        try {
            using Bitmap bitmap = (Bitmap)Image.FromFile(MainWindowImagePath);
            return new Bitmap(bitmap);
        }
        catch (Exception ex) {
            // Load errors are logged and swallowed, so a corrupt file gives the same null as a
            // missing one.
            Log.Warn("Failed to present main window from" + MainWindowImagePath, ex);
        }
        return null;
    }
}
