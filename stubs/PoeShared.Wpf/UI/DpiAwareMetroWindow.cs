// Stand-in for the maker's PoeShared library (not served by any registry): the main window's base.
// It draws its own frame, so it has no system frame (a transparent window requires that).
using System.Windows;

namespace PoeShared.UI;

public class DpiAwareMetroWindow : Window
{
    public DpiAwareMetroWindow()
    {
        WindowStyle = WindowStyle.None;
    }
}
