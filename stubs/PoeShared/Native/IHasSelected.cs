// Stand-in for the maker's PoeShared library (not served by any registry): an item whose selection
// can be read and set.
namespace PoeShared.Native;

public interface IHasSelected
{
    bool IsSelected { get; set; }
}
