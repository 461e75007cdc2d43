using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.Shared.Services;

/// <summary>
/// Finds the window that TargetWindow describes; ActiveWindow is that window, or null when none
/// matches.
/// </summary>
public interface IWindowSelectorService : IDisposableReactiveObject
{
    WindowMatchParams TargetWindow { get; set; }

    IWindowHandle ActiveWindow { get; }
}
