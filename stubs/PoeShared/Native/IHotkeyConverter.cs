// Stand-in for the maker's PoeShared library (not served by any registry): turns hotkeys to and from
// text; no caller converts one yet.
namespace PoeShared.Native;

public interface IHotkeyConverter
{
}

public sealed class HotkeyConverter : IHotkeyConverter
{
}
