// Stand-in for the maker's PoeShared library (not served by any registry): closes the thing that
// holds it.
namespace PoeShared.Scaffolding;

public interface ICloseController
{
    void Close();
}
