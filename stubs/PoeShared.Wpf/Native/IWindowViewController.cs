// Stand-in for the maker's PoeShared library (not served by any registry): the controller of a
// WPF window, the members the parts call.
using System;
using System.Windows;

namespace PoeShared.Native;

public interface IWindowViewController
{
    Window Window { get; }

    IntPtr Handle { get; }

    /// <summary>Whether the window stays above others.</summary>
    bool Topmost { get; set; }

    void Show();

    void Hide();

    void Minimize();

    /// <summary>Saves the window's picture as a PNG file.</summary>
    void TakeScreenshot(string fileName);
}
