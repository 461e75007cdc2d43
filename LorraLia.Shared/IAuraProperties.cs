namespace LorraLia.Shared;

/// <summary>
/// Saved settings of an aura, folder, trigger or action.
/// </summary>
public interface IAuraProperties
{
    string Id { get; }

    int Version { get; set; }
}
