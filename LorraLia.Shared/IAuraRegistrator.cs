namespace LorraLia.Shared;

/// <summary>
/// Adds an aura part type to the registry of aura part types.
/// </summary>
public interface IAuraRegistrator
{
    void Register<TAuraModel>() where TAuraModel : IAuraModel;
}
