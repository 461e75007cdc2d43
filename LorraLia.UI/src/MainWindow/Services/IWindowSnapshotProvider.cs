/*
 * Accepts a window controller through AttachWindow and returns a System.Drawing Bitmap from
 * CaptureSnapshot; also raises property-change notifications.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using PoeShared.Native;

namespace LorraLia.UI.MainWindow.Services
{
    internal interface IWindowSnapshotProvider : INotifyPropertyChanged
    {
        void AttachWindow(IWindowViewController windowViewController);

        Bitmap CaptureSnapshot();
    }
}
