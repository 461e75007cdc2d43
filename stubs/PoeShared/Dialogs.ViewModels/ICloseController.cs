// Stand-in for the maker's PoeShared library (not served by any registry): closes a dialog with
// its result.
namespace PoeShared.Dialogs.ViewModels;

public interface ICloseController<in T>
{
    void Close(T result);
}
