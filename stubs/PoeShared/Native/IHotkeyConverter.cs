// Stand-in for the maker's PoeShared library (not served by any registry): reads a hotkey from the
// text a config keeps.
using PoeShared.UI.Hotkeys;

namespace PoeShared.Native;

public interface IHotkeyConverter
{
    HotkeyGesture ConvertFromString(string text);
}
