// Stand-in for the maker's PoeShared library (not served by any registry): the controller made
// for a given WPF window.
using System.Windows;
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public sealed class WindowViewController : DisposableReactiveObject, IWindowViewController
{
    public WindowViewController(Window window)
    {
        Window = window;
    }

    public Window Window { get; }
}
