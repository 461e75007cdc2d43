using System;
using System.Globalization;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using LorraLia.UI.Overlay.ViewModels;

namespace LorraLia.UI.Overlay.Views;

/// <summary>
/// The product's own code (no file of the first commit holds it): the overlay window, a topmost,
/// borderless, transparent window at the overlay's bounds that draws the overlay's text, picture or
/// list of linked auras inside its border; unlocked, the user moves and resizes it and its bounds
/// follow. The window replica's picture is a DWM thumbnail of
/// another window, a Windows renderer: here its window draws only the border (plain stand-in).
/// </summary>
internal sealed class OverlayWindow : Window
{
    private static readonly IValueConverter ToBrush = new ColorToBrushConverter();

    private OverlayWindow(IEyeOverlayViewModel overlay)
    {
        DataContext = overlay;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Transparent;
        SetBinding(LeftProperty, "Bounds.X");
        SetBinding(TopProperty, "Bounds.Y");
        SetBinding(WidthProperty, "Bounds.Width");
        SetBinding(HeightProperty, "Bounds.Height");
        SetBinding(OpacityProperty, nameof(IEyeOverlayViewModel.ThumbnailOpacity));
        // Unlocked, the overlay takes the mouse (even when click-through) and is moved and resized by
        // the user; where the user leaves it becomes its bounds.
        var hitTest = new MultiBinding { Converter = new HitTestConverter() };
        hitTest.Bindings.Add(new Binding(nameof(IEyeOverlayViewModel.IsClickThrough)));
        hitTest.Bindings.Add(new Binding(nameof(IEyeOverlayViewModel.IsLocked)));
        SetBinding(IsHitTestVisibleProperty, hitTest);
        SetBinding(ResizeModeProperty, new Binding(nameof(IEyeOverlayViewModel.IsLocked)) { Converter = new ResizeModeConverter() });
        MouseLeftButtonDown += (_, _) =>
        {
            if (!overlay.IsLocked)
            {
                DragMove();
            }
        };
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)!.AddHook(KeepBoundsAfterMoveOrResize);

        var border = new Border();
        border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(IEyeOverlayViewModel.BorderColor)) { Converter = ToBrush });
        border.SetBinding(Border.BackgroundProperty, new Binding(nameof(IEyeOverlayViewModel.BackgroundColor)) { Converter = ToBrush });
        border.SetBinding(Border.BorderThicknessProperty, nameof(IEyeOverlayViewModel.BorderThickness));
        border.Child = CreateContent(overlay);
        Content = border;
    }

    public static IDisposable Show(IEyeOverlayViewModel overlay)
    {
        var window = new OverlayWindow(overlay);
        window.Show();
        return Disposable.Create(() => window.Dispatcher.BeginInvoke(window.Close));
    }

    private IntPtr KeepBoundsAfterMoveOrResize(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WmExitSizeMove = 0x0232;
        if (message == WmExitSizeMove && DataContext is IEyeOverlayViewModel { IsLocked: false } overlay)
        {
            overlay.Bounds = new System.Drawing.Rectangle((int) Left, (int) Top, (int) ActualWidth, (int) ActualHeight);
        }

        return IntPtr.Zero;
    }

    private static UIElement CreateContent(IEyeOverlayViewModel overlay)
    {
        switch (overlay)
        {
            case ITextOverlayViewModel:
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                text.SetBinding(TextBlock.TextProperty, nameof(ITextOverlayViewModel.Content));
                text.SetBinding(TextBlock.FontSizeProperty, nameof(ITextOverlayViewModel.FontSize));
                text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(ITextOverlayViewModel.FontColor)) { Converter = ToBrush });
                return text;
            case IImageOverlayViewModel:
                var image = new Image();
                image.SetBinding(Image.SourceProperty, nameof(IImageOverlayViewModel.ImageData));
                image.SetBinding(Image.StretchProperty, new Binding(nameof(IEyeOverlayViewModel.MaintainAspectRatio)) { Converter = new StretchConverter() });
                return image;
            case OverlayDependenciesViewerViewModel:
                var list = new ItemsControl { DisplayMemberPath = "Name", Foreground = Brushes.White };
                list.SetBinding(ItemsControl.ItemsSourceProperty, "LinkedAuras.Auras");
                return list;
            default:
                return null;
        }
    }

    private sealed class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is Color color ? new SolidColorBrush(color) : Brushes.Transparent;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private sealed class HitTestConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values[0] is not true || values[1] is not true;

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => null;
    }

    private sealed class ResizeModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private sealed class StretchConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? Stretch.Uniform : Stretch.Fill;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
