namespace LorraLia.Shared;

/// <summary>
/// Base of saved action settings.
/// </summary>
public abstract class AuraActionPropertiesBase : IAuraProperties, ICanSetId
{
    public string Id { get; set; }

    public abstract int Version { get; set; }
}
