namespace LorraLia.Shared;

/// <summary>
/// Base of saved trigger settings. A class, not a record: the trigger settings of the plugin
/// modules are classes.
/// </summary>
public abstract class AuraTriggerPropertiesBase : IAuraTriggerProperties, ICanSetId
{
    public string Id { get; set; }

    public abstract int Version { get; set; }
}
