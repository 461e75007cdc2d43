using System;

namespace LorraLia.Shared;

/// <summary>
/// Saved settings of a folder of the aura tree.
/// </summary>
public sealed record AuraFolderProperties : AuraPropertiesBase
{
    public string FullPath { get; set; }

    public DateTime CreatedAt { get; set; }

    public override int Version { get; set; } = 1;
}
