// Stand-in for the maker's PoeShared library (not served by any registry): closes a window with a
// result by handing the result to the window's close action.
using System;
using PoeShared.Dialogs.ViewModels;

namespace PoeShared.Scaffolding;

public sealed class ParameterizedCloseController<TWindow, T> : ICloseController<T>
{
    private readonly TWindow window;
    private readonly Action<T> closeAction;

    public ParameterizedCloseController(TWindow window, Action<T> closeAction)
    {
        this.window = window;
        this.closeAction = closeAction;
    }

    public void Close(T result) => closeAction(result);
}
