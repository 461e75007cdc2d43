using System;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using PoeShared.Modularity;

namespace LorraLia.UI.Prism.Modularity;

/// <summary>
/// The saved workspace: every aura and folder, and the item selected in the tree.
/// </summary>
public sealed record LorraLiaConfig : IPoeEyeConfigVersioned
{
    public OverlayAuraProperties[] Auras { get; set; } = Array.Empty<OverlayAuraProperties>();

    public AuraFolderProperties[] Folders { get; set; } = Array.Empty<AuraFolderProperties>();

    public string SelectedItemId { get; set; }

    public int Version { get; set; } = 1;
}
