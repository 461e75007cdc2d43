// Stand-in for the maker's PoeShared library (not served by any registry): the message box that a
// window's dialog host shows.
namespace PoeShared.Dialogs.ViewModels;

public interface IMessageBoxHost
{
}
