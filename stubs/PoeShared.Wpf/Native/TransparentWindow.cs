// Stand-in for the maker's PoeShared library (not served by any registry): the base of a window
// laid over the desktop: borderless, see-through and above the other windows. Its background is
// all but transparent, so the window still takes the mouse (fully transparent pixels let it pass).
using System.Windows;
using System.Windows.Media;

namespace PoeShared.Native;

public class TransparentWindow : Window
{
    public TransparentWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
    }
}
