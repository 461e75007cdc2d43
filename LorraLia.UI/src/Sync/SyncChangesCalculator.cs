/*
 * Builds an AuraTreeSnapshot that says what a sync must change. Remote folders and auras whose
 * paths are absent from the local config become removal ids. Each local folder and aura is looked
 * up in the workspace by full path. It is queued for update when the workspace has no entry there,
 * or when the JSON merger reports differences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sync.Merge;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sync;

internal sealed class SyncChangesCalculator : DisposableReactiveObject, ISyncChangesCalculator
{
    private static readonly IFluentLog Logger = typeof(SyncChangesCalculator).PrepareLogger();
    private readonly IJsonMerger merger;
    private readonly IEyeAuraWorkspace sharedContext;

    public SyncChangesCalculator(IJsonMerger merger, IEyeAuraWorkspace sharedContext)
    {
        this.merger = merger;
        this.sharedContext = sharedContext;
    }

    public AuraTreeSnapshot CalculateChanges(AuraTreeConfig remote, AuraTreeConfig local)
    {
        // Mixes local folder FullPath values with local aura Path values. A remote folder is
        // marked for removal when its FullPath matches neither.
        var existingAuras = local.Folders.EmptyIfNull().Select(x => x.FullPath)
            .Concat(local.Auras.EmptyIfNull().Select(x => x.Path))
            .ToHashSet();

        var nonExistingRemoteFolders = remote.Folders.Where(x => !existingAuras.Contains(x.FullPath)).Select(x => x.Id).ToArray();
        var existingAuraPaths = local.Auras.Select(x => x.FullPath).ToHashSet();
        // Auras are matched on FullPath alone. Each unmatched remote aura contributes its Id.
        var nonExistingRemoteAuras = remote.Auras.Where(x => !existingAuraPaths.Contains(x.FullPath)).Select(x => x.Id).ToArray();

        var foldersToUpdate = new List<AuraFolderProperties>();
        // A folder with no workspace entry at the same full path is always queued, because there
        // is nothing to compare it against.
        foreach (var remoteFolder in local.Folders)
        {
            if (!sharedContext.FoldersByPath.TryGetValue(remoteFolder.FullPath, out var localFolder))
            {
                Logger.Debug(() => $"Remote folder doesn't exists locally {remoteFolder}");
                foldersToUpdate.Add(remoteFolder);
                continue;
            }

            var remoteProperties = localFolder.Properties;
            // Workspace properties go first and the config entry second. A false result means no
            // differences, so the folder is skipped.
            if (!merger.TryGetDifferences(remoteProperties, remoteFolder, out var conflictPaths))
            {
                Logger.Debug(() => $"No outstanding changes to Folder: {remoteFolder}");
                continue;
            }

            Logger.Debug(() => $"Folder are not merged: {remoteFolder}");
            foldersToUpdate.Add(remoteFolder);
        }

        var aurasToUpdate = new List<OverlayAuraProperties>();
        foreach (var remoteAura in local.Auras)
        {
            if (!sharedContext.AurasByPath.TryGetValue(remoteAura.FullPath, out var localAura))
            {
                Logger.Debug(() => $"Remote aura doesn't exists locally {remoteAura}");
                aurasToUpdate.Add(remoteAura);
                continue;
            }

            // An entry at an aura path must hold overlay aura properties. Anything else throws,
            // aborting the whole calculation so no partial snapshot is returned.
            if (localAura.Properties is not OverlayAuraProperties localProperties)
            {
                throw new InvalidStateException($"Path {localAura.FullPath} is not an aura (id: {localAura.Id})");
            }

            if (!merger.TryGetDifferences(localProperties, remoteAura, out var conflictPaths))
            {
                Logger.Debug(() => $"No outstanding changes to Aura: {remoteAura}");
                continue;
            }

            Logger.Debug(() => $"Aura are not merged: {remoteAura}");
            aurasToUpdate.Add(remoteAura);
        }

        // Updates carry whole local property objects, while removals carry only remote ids.
        return new AuraTreeSnapshot(aurasToUpdate, foldersToUpdate)
        {
            AurasToRemove = nonExistingRemoteAuras,
            FoldersToRemove = nonExistingRemoteFolders
        };
    }
}
