namespace LorraLia.Shared;

/// <summary>
/// Base record of saved aura and folder settings; each derived record keeps its own Version.
/// </summary>
public abstract record AuraPropertiesBase : IAuraProperties, ICanSetId
{
    public string Id { get; set; }

    public abstract int Version { get; set; }
}
