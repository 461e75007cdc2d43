// Stand-in for the maker's PoeShared library (not served by any registry): the base of a window
// laid over the whole desktop: borderless, see-through and above the other windows.
using System.Windows;
using System.Windows.Media;

namespace PoeShared.Native;

public class TransparentWindow : Window
{
    public TransparentWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
    }
}
