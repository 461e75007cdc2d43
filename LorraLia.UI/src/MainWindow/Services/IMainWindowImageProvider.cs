using System.Drawing;
using PoeShared.Native;

namespace LorraLia.UI.MainWindow.Services;

/// <summary>
/// The main window's saved picture, shown as its background on the next start.
/// </summary>
internal interface IMainWindowImageProvider
{
    string MainWindowImagePath { get; }

    Bitmap LoadMainWindowImage();

    void TakeMainWindowScreenshot(IWindowViewController windowController);
}
