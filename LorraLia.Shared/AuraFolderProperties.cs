using System;

namespace LorraLia.Shared;

/// <summary>
/// Saved settings of a folder of the aura tree; Name and Path are the two halves of FullPath.
/// </summary>
public sealed record AuraFolderProperties : AuraPropertiesBase
{
    public string FullPath { get; set; }

    public DateTime CreatedAt { get; set; }

    public override int Version { get; set; } = 1;

    public string Name => System.IO.Path.GetFileName(FullPath ?? string.Empty);

    public string Path
    {
        get => System.IO.Path.GetDirectoryName(FullPath ?? string.Empty);
        set => FullPath = System.IO.Path.Combine(value ?? string.Empty, Name);
    }

    public bool IsValid => !string.IsNullOrEmpty(Id);
}
