// Stand-in for the maker's PoeShared library (not served by any registry): reads a hotkey back
// from the text a config keeps.
using PoeShared.Native;

namespace PoeShared.UI.Hotkeys;

public sealed class HotkeyConverter : IHotkeyConverter
{
    /// <summary>No text gives no hotkey.</summary>
    public HotkeyGesture ConvertFromString(string text)
    {
        return string.IsNullOrEmpty(text) ? null : new HotkeyGesture(text);
    }
}
