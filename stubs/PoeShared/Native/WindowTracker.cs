// Stand-in for the maker's PoeShared library (not served by any registry): the window tracker.
// Following the desktop's foreground window is a Windows device; this plain stand-in keeps the
// matcher and reports no active window.
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public sealed class WindowTracker : DisposableReactiveObject, IWindowTracker
{
    public WindowTracker(IStringMatcher titleMatcher)
    {
        TitleMatcher = titleMatcher;
    }

    public IStringMatcher TitleMatcher { get; }

    public bool IsActive => false;
}
