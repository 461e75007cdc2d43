// Stand-in for the maker's PoeShared library (not served by any registry): a hotkey such as
// "Ctrl+F1", kept as its text (no keyboard hook here).
namespace PoeShared.UI.Hotkeys;

public sealed class HotkeyGesture
{
    private readonly string text;

    public HotkeyGesture(string text)
    {
        this.text = text;
    }

    public override string ToString()
    {
        return text;
    }
}
