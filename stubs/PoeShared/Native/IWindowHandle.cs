// Stand-in for the maker's PoeShared library (not served by any registry): a window of the
// desktop, as the window list gives it.
using System;

namespace PoeShared.Native;

public interface IWindowHandle
{
    IntPtr Handle { get; }

    string Title { get; }

    string ProcessName { get; }

    int ProcessId { get; }

    DateTime CreatedAt { get; }

    System.Drawing.Rectangle WindowBounds { get; }

    System.Drawing.Rectangle ClientBounds { get; }

    int ZOrder { get; }

    bool IsVisibleAndValid();
}
