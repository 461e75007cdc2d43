// Stand-in for the maker's PoeShared library (not served by any registry): the controller made
// for a given WPF window; its screenshot renders the window's content to a PNG.
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public sealed class WindowViewController : DisposableReactiveObject, IWindowViewController
{
    public WindowViewController(Window window)
    {
        Window = window;
    }

    public Window Window { get; }

    public IntPtr Handle => new WindowInteropHelper(Window).Handle;

    // The window belongs to its dispatcher's thread; callers may be on another.
    public bool Topmost
    {
        get => Window.Dispatcher.Invoke(() => Window.Topmost);
        set => Window.Dispatcher.Invoke(() => Window.Topmost = value);
    }

    public void Show() => Window.Dispatcher.Invoke(Window.Show);

    public void Hide() => Window.Dispatcher.Invoke(Window.Hide);

    public void Minimize() => Window.Dispatcher.Invoke(() => Window.WindowState = WindowState.Minimized);

    public void TakeScreenshot(string fileName)
    {
        var dpi = VisualTreeHelper.GetDpi(Window);
        var bitmap = new RenderTargetBitmap((int) (Window.ActualWidth * dpi.DpiScaleX), (int) (Window.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(Window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(fileName);
        encoder.Save(stream);
    }
}
