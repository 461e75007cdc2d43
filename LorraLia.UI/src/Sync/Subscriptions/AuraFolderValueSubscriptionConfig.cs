/*
 * Folder value subscription settings, valid only once AuraTree is set, with Version defaulting to
 * 1.
 */
using LorraLia.UI.Prism.Modularity;

namespace LorraLia.UI.Sync.Subscriptions;

public sealed record AuraFolderValueSubscriptionConfig : AuraFolderSubscriptionConfig
{
    public override bool IsValid => AuraTree != null;

    public override int Version { get; set; } = 1;
}
