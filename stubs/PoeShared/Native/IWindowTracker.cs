// Stand-in for the maker's PoeShared library (not served by any registry): follows whether the
// window a matcher picks is the active (foreground) window.
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public interface IWindowTracker : IDisposableReactiveObject
{
    bool IsActive { get; }
}
