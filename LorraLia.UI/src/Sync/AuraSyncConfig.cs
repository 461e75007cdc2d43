/*
 * Top-level versioned sync config whose sync data is an array of per-folder settings records.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using Newtonsoft.Json;
using PoeShared.Serializing;
using LorraLia.UI.Sync.Subscriptions;
using PoeShared;
using PoeShared.Modularity;
using PropertyBinder;

namespace LorraLia.UI.Sync;

internal sealed record AuraSyncConfig : IPoeEyeConfigVersioned
{
    /// <summary>
    /// May be null; nothing here initializes it.
    /// </summary>
    public AuraFolderSyncProperties[] SyncData { get; set; }

    public int Version { get; set; } = 1;
}
