namespace LorraLia.Shared;

/// <summary>
/// The settings that a failed load leaves: nothing to build a model from or to save.
/// </summary>
public sealed record EmptyAuraProperties : AuraPropertiesBase
{
    public override int Version { get; set; }
}
