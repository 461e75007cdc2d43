/*
 * Declares a service that attaches to a window through its controller, exposes the last image as a
 * Bitmap and raises property change notices.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using PInvoke;
using PoeShared.Native;
using PoeShared.UI;

namespace LorraLia.UI.MainWindow.Services
{
    internal interface ICustomerWindowService : INotifyPropertyChanged
    {
        Bitmap LastImage { get; }
        
        void AttachToWindow(IWindowViewController windowController);
    }
}
