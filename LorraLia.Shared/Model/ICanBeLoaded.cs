namespace LorraLia.Shared.Model;

/// <summary>
/// An aura that may be loaded (running) or unloaded.
/// </summary>
public interface ICanBeLoaded
{
    bool IsLoaded { get; }
}
