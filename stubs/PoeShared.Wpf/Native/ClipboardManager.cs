// Stand-in for the maker's PoeShared library (not served by any registry): the clipboard through
// WPF's Clipboard.
using System.Windows;

namespace PoeShared.Native;

public sealed class ClipboardManager : IClipboardManager
{
    public string GetText() => Clipboard.GetText();

    public void SetText(string text) => Clipboard.SetText(text);
}
