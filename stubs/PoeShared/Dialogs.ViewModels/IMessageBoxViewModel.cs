// Stand-in for the maker's PoeShared library (not served by any registry): a dialog's content that
// closes with a result of type T.
using PoeShared.Scaffolding;

namespace PoeShared.Dialogs.ViewModels;

public interface IMessageBoxViewModel<in T> : IDisposableReactiveObject
{
    ICloseController<T> CloseController { get; }
}
