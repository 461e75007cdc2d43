// Stand-in for the maker's PoeShared library (not served by any registry): the desktop's window
// enumeration, a Windows device. This plain stand-in finds no windows, so the window list stays
// empty; the code around it runs.
using System;
using System.Collections.Generic;
using PoeShared.Native;

namespace PoeShared.WindowSeekers;

public interface IWindowSeeker
{
    IReadOnlyCollection<IWindowHandle> Windows { get; }

    void Refresh();
}

public interface IWindowHandleProvider
{
    IWindowHandle GetByWindowHandle(IntPtr handle);
}

public sealed class WindowSeeker : IWindowSeeker, IWindowHandleProvider
{
    public IReadOnlyCollection<IWindowHandle> Windows { get; } = Array.Empty<IWindowHandle>();

    public void Refresh()
    {
    }

    public IWindowHandle GetByWindowHandle(IntPtr handle) => null;
}
