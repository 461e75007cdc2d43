/*
 * Holds one folder's sync settings as a serializable record: target path, string mapping keyed by
 * id, local-clone flag, subscription config and a version that starts at 1.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.UI.Sync.Subscriptions;
using Newtonsoft.Json;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Serializing;
using PropertyBinder;

namespace LorraLia.UI.Sync;

internal sealed record AuraFolderSyncProperties : IPoeEyeConfigVersioned, IHasValidation
{
    private int version = 1;

    /// <summary>
    /// Kept out of JSON output; true only with a non-null subscription config and a non-empty
    /// target path, while the mapping and clone flag go unchecked.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        SubscriptionConfig != null &&
        !string.IsNullOrEmpty(TargetFolderPath);

    public string TargetFolderPath { get; set; }

    public IDictionary<string, string> MappingById { get; set; }

    public bool IsLocalClone { get; set; }

    public AuraFolderSubscriptionConfig SubscriptionConfig { get; set; }
        
    public int Version
    {
        get => version;
        set => version = value;
    }
}
