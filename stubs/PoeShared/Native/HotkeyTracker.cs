// Stand-in for the maker's PoeShared library (not served by any registry): a global hotkey needs a
// Windows keyboard hook, a device this machine lacks, so this tracker hears no key.
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public sealed class HotkeyTracker : DisposableReactiveObject, IHotkeyTracker
{
}
