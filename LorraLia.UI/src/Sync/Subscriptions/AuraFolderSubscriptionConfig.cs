/*
 * Base record for versioned folder subscription settings, holding an aura tree config and a
 * validity flag that JSON serialization skips.
 */
using LorraLia.UI.Prism.Modularity;
using Newtonsoft.Json;
using PoeShared.Modularity;

namespace LorraLia.UI.Sync.Subscriptions;

public abstract record AuraFolderSubscriptionConfig : IPoeEyeConfigVersioned
{
    [JsonIgnore]
    public abstract bool IsValid { get; }
    public abstract int Version { get; set; }
    public AuraTreeConfig AuraTree { get; set; }
}
