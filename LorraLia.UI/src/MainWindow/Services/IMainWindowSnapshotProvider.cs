/*
 * Takes a screenshot through a window controller and loads the most recent one as a bitmap.
 */
using System.ComponentModel;
using System.Drawing;
using PoeShared.Native;

namespace LorraLia.UI.MainWindow.Services;

internal interface IMainWindowSnapshotProvider : INotifyPropertyChanged
{
    void TakeScreenshot(IWindowViewController windowViewController);

    Bitmap LoadLatestScreenshot();
}
