// Stand-in for the maker's PoeShared library (not served by any registry): a global hotkey that the
// program listens to; the main window holds one (the "unlock" hotkey).
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public interface IHotkeyTracker : IDisposableReactiveObject
{
}
