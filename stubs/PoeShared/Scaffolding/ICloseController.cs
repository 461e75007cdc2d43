// Stand-in for the maker's PoeShared library (not served by any registry): closes the window or
// tab that owns it.
namespace PoeShared.Scaffolding;

public interface ICloseController
{
    void Close();
}
