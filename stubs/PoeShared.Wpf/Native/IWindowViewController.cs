// Stand-in for the maker's PoeShared library (not served by any registry): the controller of a
// WPF window, the members the parts call.
using System.Windows;

namespace PoeShared.Native;

public interface IWindowViewController
{
    Window Window { get; }
}
