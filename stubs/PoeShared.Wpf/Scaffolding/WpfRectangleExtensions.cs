// Stand-in for the maker's PoeShared library (not served by any registry): conversions between
// screen rectangles in pixels and WPF rectangles in device-independent units (the primary
// screen's scale).
using System;
using System.Windows;

namespace PoeShared.Scaffolding;

public static class WpfRectangleExtensions
{
    public static System.Drawing.Rectangle ToWinRectangle(this Rect rect) =>
        new((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height));

    public static Rect ScaleToWpf(this System.Drawing.Rectangle rect)
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(Application.Current.MainWindow);
        return new Rect(rect.X / dpi.DpiScaleX, rect.Y / dpi.DpiScaleY, rect.Width / dpi.DpiScaleX, rect.Height / dpi.DpiScaleY);
    }
}
