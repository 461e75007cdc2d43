using PoeShared.Scaffolding;

namespace LorraLia.Shared.ViewModels;

/// <summary>
/// The view model a core shows in its overlay.
/// </summary>
public interface IAuraCoreViewModel : IDisposableReactiveObject
{
}
