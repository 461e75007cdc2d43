/*
 * Imports a snapshot of auras and folders into the workspace while holding a pause for the whole
 * call. The steps run in order: optionally reassign ids, reject auras without a valid id, remove
 * the listed auras and close the listed folders, then find conflicts with existing entries and
 * either fail or resolve them into a new snapshot. After that, folders are handed over, auras
 * aimed at locked folders are rejected unless checks are disabled, and every view model is built
 * before any is added to the path-keyed source. Create builds one default aura through
 * FindAurasAsync with FixInvalidIds set and expects exactly one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.ImportExport;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraSyncService : CloseableReactiveObject, IEyeAuraWorkspace
{
    public async Task Import(ImportOptions parameters)
    {
        // The pause is disposed when the method returns or throws, so it covers every await below,
        // including the paths that throw.
        using var pause = Pause();
        
        log.Info(() => $"Parameters: {parameters}");
        if (parameters.FixInvalidIds)
        {
            log.Debug(() => $"Fixing duplicate aura id-s");
            // This runs before the validity check below, so that check sees the ids as they are
            // after reassignment.
            AssignNewIds(parameters.Data.Auras);
        }
        else
        {
            log.Debug(() => "Fixing duplicate aura id-s - skipping");
        }
        
        // Any aura failing HasNoValidId aborts the import before the removals run, so at that
        // point the workspace has not changed.
        var invalidAuras = parameters.Data.Auras.Where(HasNoValidId).ToArray();
        if (invalidAuras.Any())
        {
            throw new ArgumentException("Invalid aura ids detected" + invalidAuras.Select(x => new { x.Id, x.Path, x.Name }).DumpToString());
        }

        // Removals run one at a time in input order, each awaited before the next, so a failure
        // part way leaves the earlier removals in place.
        foreach (var auraId in parameters.Data.AurasToRemove)
        {
            await ProcessAuraByIdAsync(auraId);
        }

        foreach (var folderId in parameters.Data.FoldersToRemove)
        {
            await CloseTabAsync(folderId);
        }

        log.Debug(() => $"Converting & validating imported data");

        // Anything returned here is treated as a conflict between imported and existing entries.
        // An empty result means the snapshot is used unchanged.
        var importEntities = importExporter.BuildExportItems(tabsByPathSource.Items, FolderList.Items, parameters.Data.Auras, parameters.Data.Folders).ToArray();

        AuraTreeSnapshot data;
        if (importEntities.Any())
        {
            log.Warn($"Conflict resolution: {parameters.ConflictResolutionStrategy}, conflicts detected:\n{importEntities.DumpToTable()}");
            // With None, any conflict throws. Other strategies replace data with the resolved
            // snapshot, which is then used for every step below.
            if (parameters.ConflictResolutionStrategy == ConflictResolution.None)
            {
                throw new NotSupportedException("Imported entities conflicts with existing folders/auras:\n" + importEntities.DumpToString());
            }
            else
            {
                log.Debug($"Resolving {importEntities.Length} imported entities conflicts via {parameters.ConflictResolutionStrategy}");
                data = await importExporter.ResolveImportConflicts(parameters.Data, tabsByPathSource, FoldersById, parameters.ConflictResolutionStrategy);
            }
        }
        else
        {
            data = parameters.Data;
        }

        if (data.Folders.Any())
        {
            log.Info(() => $"Starting import of {data.Folders.Count} folders");
            // Folders are handed over before the aura checks, so they are passed on even when the
            // import then returns with no auras or fails on a locked folder.
            tabSelectionTracker.FindFolders(new FolderImportOptions(data.Folders) {IgnorePermissionChecks = parameters.IgnorePermissionChecks});
        }

        if (!data.Auras.Any())
        {
            return;
        }

        if (!parameters.IgnorePermissionChecks)
        {
            log.Debug(() => "Checking permissions of target folders");
            // Each aura is matched to the first folder whose Path equals its own exactly, and
            // auras with no matching folder are not checked. Results are sorted by path length,
            // with a null path counting as zero.
            var lockedFolders = data.Auras
                .Select(aura => new { aura.Name, aura.Path, Folder = FolderList.Items.FirstOrDefault(folder => folder.Path == aura.Path) })
                .Where(x => x.Folder != null)
                .Where(x => x.Folder.IsLocked)
                .OrderBy(x => x.Path?.Length ?? 0)
                .ToArray();

            if (lockedFolders.Any())
            {
                log.Warn(() => "Import file contains conflicting CSRF tokens" + lockedFolders.DumpToTable());
                throw new InvalidOperationException("Import file contains conflicting CSRF tokens" + lockedFolders.Select(x => x.Path).DumpToString());
            }
        }
        else
        {
            log.Debug(() => "Permission checks disabled - skip checking CSRF token");
        }
            
        var viewModels = new List<IAuraTreeAura>();
        // All view models are created before any is added, so a failure on one aura throws without
        // adding any of them.
        foreach (var auraProperties in data.Auras)
        {
            try
            {
                var auraViewModel = CreateViewModel(auraProperties);
                viewModels.Add(auraViewModel);
            }
            catch (Exception ex)
            {
                log.Warn("Failed to create aura view model for " + auraProperties.Name + " properties: " + auraProperties.Dump());
                throw new InvalidStateException("Failed to create aura view model for " + auraProperties.Name, ex);
            }
        }

        foreach (var auraViewModel in viewModels)
        {
            log.Info($"Adding {auraViewModel}, total auras: {tabsByPathSource.Count}");
            // AddOrUpdate replaces any existing entry with the same key rather than adding a
            // second one.
            tabsByPathSource.AddOrUpdate(auraViewModel);
            log.Info($"Added {auraViewModel}, total auras: {tabsByPathSource.Count}");
        }
    }
    
    public async Task<IAuraViewModel> Create()
    {
        // The empty with expression passes a copy, so the shared Default instance is not the one
        // handed in. Single throws unless exactly one aura comes back.
        var auras = await FindAurasAsync(new ImportOptions(new OverlayAuraProperties[] { OverlayAuraProperties.Default with {} }) {FixInvalidIds = true});
        return auras.Single();
    }
}
