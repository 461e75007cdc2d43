// Stand-in for the maker's PoeShared library (not served by any registry): the text of the
// system clipboard.
namespace PoeShared.Native;

public interface IClipboardManager
{
    string GetText();

    void SetText(string text);
}
