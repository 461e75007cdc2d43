// Stand-in for the maker's PoeShared library (not served by any registry): follows whether the
// window of a controller is the active one.
using PoeShared.Scaffolding;

namespace PoeShared.Native;

public sealed class WindowActivityTracker : DisposableReactiveObject, IWindowTracker
{
    private bool isActive;

    public WindowActivityTracker(IWindowViewController windowController)
    {
        var window = windowController.Window;
        isActive = window.IsActive;
        window.Activated += (_, _) => IsActive = true;
        window.Deactivated += (_, _) => IsActive = false;
    }

    public bool IsActive
    {
        get => isActive;
        private set => RaiseAndSetIfChanged(ref isActive, value);
    }
}
