namespace LorraLia.Shared.Modularity;

/// <summary>
/// One linked aura (or folder) of an evaluator and the state it is expected to have.
/// </summary>
public sealed record AuraStateDescriptor
{
    public string AuraId { get; set; }

    public string FolderId { get; set; }

    public bool? IsActive { get; set; }

    public bool IsValid => !string.IsNullOrEmpty(AuraId) || !string.IsNullOrEmpty(FolderId);
}
