/*
 * Compares the loaded aura tree with an incoming one and builds an AuraRemovalPlan. The plan holds
 * the ids of existing folders and auras that the incoming tree no longer contains, plus the
 * incoming folders and auras that are new or changed. Removals are decided from the two configs
 * alone. New-or-changed is decided by looking up each incoming path in the shared AuraDependencies
 * maps and asking the injected merger whether it merges anything into the stored properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sync.Merge;
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync;

internal sealed class AuraTreeDiffer : DisposableReactiveObject, IAuraTreeDiffer
{
    private static readonly IFluentLog Log = typeof(AuraTreeDiffer).PrepareLogger();

    private readonly IJsonConfigMerger childFolderMerger;
    private readonly AuraDependencies sharedContext;

    public AuraTreeDiffer(
        [NotNull] IJsonConfigMerger childFolderMerger,
        [NotNull] AuraDependencies sharedContext)
    {
        this.childFolderMerger = childFolderMerger;
        this.sharedContext = sharedContext;
    }

    public AuraRemovalPlan ComputeRemovals(AuraTreeConfig existingConfig, AuraTreeConfig newConfig)
    {
        // A folder is kept if the incoming tree still declares it or if any incoming aura's Path
        // names it, so a folder that holds auras survives without its own entry. For example, with
        // existing folders A and C, an incoming folder A and an incoming aura whose Path is C,
        // neither folder is removed.
        HashSet<string> existingFolderPathsSet = newConfig.Folders.EmptyIfNull().Select(x => x.FullPath).Concat(newConfig.Auras.EmptyIfNull().Select(x => x.Path)).ToHashSet();
        HashSet<string> existingAuraPathsSet = newConfig.Auras.Select(x => x.FullPath).ToHashSet();

        // Removals are returned as ids rather than paths, and they are taken from the existing
        // config.
        var foldersToRemove = existingConfig.Folders.Where(x => !existingFolderPathsSet.Contains(x.FullPath)).Select(x => x.Id).ToArray();
        var aurasToRemove = existingConfig.Auras.Where(x => !existingAuraPathsSet.Contains(x.FullPath)).Select(x => x.Id).ToArray();

        var newFolders = new List<AuraFolderProperties>();
        foreach (var newFolder in newConfig.Folders)
        {
            // A path missing from the shared lookup counts as brand new and goes into the plan
            // without merging.
            if (!sharedContext.FoldersByPath.TryGetValue(newFolder.FullPath, out var existingFolder))
            {
                Log.Debug(() => $@"Adding new folder ""{newFolder.FullPath}""");
                newFolders.Add(newFolder);
                continue;
            }

            var config = existingFolder.Properties;
            // TryMerge receives the stored properties and the incoming ones. A true result puts
            // the incoming folder into the plan and a false one leaves it out, so unchanged
            // folders are not applied again.
            if (childFolderMerger.TryMerge(config, newFolder, out var newChildPaths))
            {
                Log.Debug(() => $@"Updating folder ""{newFolder.FullPath}"", new children {newChildPaths.DumpToTextRaw()}");
                newFolders.Add(newFolder);
                continue;
            }

            Log.Debug(() => $@"Folder ""{newFolder.FullPath}"" has no changes");
        }

        var newAuras = new List<OverlayAuraProperties>();
        foreach (var newAura in newConfig.Auras)
        {
            if (!sharedContext.AurasByPath.TryGetValue(newAura.FullPath, out var existingAura))
            {
                Log.Debug(() => $@"Adding new aura ""{newAura.FullPath}""");
                newAuras.Add(newAura);
                continue;
            }

            var properties = existingAura.Properties;
            // Any stored entry at an incoming aura path must hold overlay aura properties. Any
            // other properties type stops the whole computation with an exception instead of
            // skipping that entry.
            if (properties is not OverlayAuraProperties config)
            {
                throw new InvalidStateException($"Invalid aura type for path {existingAura.FullPath}//{existingAura.Id}, expected OverlayAuraProperties");
            }
            if (childFolderMerger.TryMerge(config, newAura, out var newChildPaths))
            {
                Log.Debug(() => $@"Updating aura ""{newAura.FullPath}"", new folders {newChildPaths.DumpToTextRaw()}");
                newAuras.Add(newAura);
                continue;
            }

            Log.Debug(() => $@"Aura ""{newAura.FullPath}"" has no changes");
        }

        // The plan's constructor takes auras first, then folders.
        return new AuraRemovalPlan(newAuras, newFolders)
        {
            AurasToRemove = aurasToRemove,
            FoldersToRemove = foldersToRemove,
        };
    }
}
