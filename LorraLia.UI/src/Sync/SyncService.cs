/*
 * Compares a master aura tree with the shared one and builds an AuraTreeSnapshot describing what
 * must change. Plan first collects the ids of shared folders and auras whose paths no longer
 * appear in master. It then walks each master folder and aura and looks it up by path in the
 * shared context. An item that is missing from the shared context, or whose properties the mapper
 * reports as conflicting, is queued for adding.
 */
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

internal sealed class SyncService : DisposableReactiveObject, ISyncService
{
    private static readonly IFluentLog Log = typeof(SyncService).PrepareLogger();

    private readonly IAuraConfigMapper mapper;
    private readonly SharedContextService context;

    public SyncService(
        IAuraConfigMapper mapper,
        SharedContextService context)
    {
        this.mapper = mapper;
        this.context = context;
    }


    /// <summary>
    /// The to-add lists hold the master objects themselves, while the to-remove arrays hold ids
    /// taken from the shared state; an item that exists without conflicts appears in neither.
    /// </summary>
    public AuraTreeSnapshot Plan(AuraTreeConfig sharedState, AuraTreeConfig masterState)
    {
        // A shared folder is kept if its path matches a master folder's FullPath or any master
        // aura's Path, so a folder that only holds auras survives. Example: with master folder A/B
        // and an aura whose Path is A/C, shared folders A/B and A/C are kept and A/D is removed.
        var existingFolderPaths = masterState.Folders.EmptyIfNull().Select(x => x.FullPath).Concat(masterState.Auras.EmptyIfNull().Select(x => x.Path)).ToHashSet();
        var removeFolders = sharedState.Folders.Where(x => !existingFolderPaths.Contains(x.FullPath)).Select(x => x.Id).ToArray();

        var existingAuraPaths = masterState.Auras.Select(x => x.FullPath).ToHashSet();
        var removeAuras = sharedState.Auras.Where(x => !existingAuraPaths.Contains(x.FullPath)).Select(x => x.Id).ToArray();

        var foldersToAdd = new List<AuraFolderProperties>();
        var aurasToAdd = new List<OverlayAuraProperties>();

        foreach (var folder in masterState.Folders)
        {
            // The lookup uses the shared context's path index, not the sharedState argument.
            var target = ((ISharedContext)context).FoldersByPath.TryGetValue(folder.FullPath, out var sharedFolder);
            if (!target)
            {

                Log.Debug(() => $"Folder {folder.FullPath} was not found in shared state -> it will be added");
                foldersToAdd.Add(folder);

                continue;
            }

            var mergedFolder = ((IAuraModel<AuraFolderProperties>)sharedFolder).Properties;
            // ApplyConfig returns true when the shared and master properties conflict, and only
            // then is the master folder queued; a matching folder produces no action.
            var folderConflicts = mapper.ApplyConfig(mergedFolder, folder, out var folderConflictedProperties);
            if (folderConflicts)
            {
                Log.Debug(() => $"Folder {folder.FullPath} has conflicts -> will add folder updates to shared state");
                foldersToAdd.Add(folder);
            }
            else
            {
                Log.Debug(() => $"Folder {folder.FullPath} has no conflicts -> no actions needed");
                continue;
            }
        }

        foreach (var aura in masterState.Auras)
        {
            var target = ((ISharedContext)context).AurasByPath.TryGetValue(aura.FullPath, out var sharedAura);
            if (!target)
            {
                Log.Debug(() => $"Aura {aura.FullPath} was not found in shared state -> it will be added");
                aurasToAdd.Add(aura);

                continue;
            }

            var sharedProperties = ((IAuraModel)sharedAura).Properties;
            // Only overlay aura properties can be merged here. Any other property type at the same
            // path aborts the whole plan with an exception instead of being skipped.
            if (sharedProperties is not OverlayAuraProperties sharedOverlayAuraProperties)
            {
                throw new
             InvalidStateException($"Can't apply aura properties in aura {((ICanSetPath)sharedAura).FullPath}, conflict: {((IHasId)sharedAura).Id}");
            }

            // Same rule as for folders: a conflict queues the master aura, and no conflict means
            // nothing is done.
            var auraConflicts = mapper.ApplyConfig(sharedOverlayAuraProperties, aura, out var auraConflictProperties);
            if (auraConflicts)
            {
                Log.Debug(() => $"Aura {aura.FullPath} has conflicts -> will add folder updates to shared state");
                aurasToAdd.Add(aura);
            }
            else
            {
                Log.Debug(() => $"Aura {aura.FullPath} has no conflicts -> no actions needed");
                continue;
            }
        }

        return new AuraTreeSnapshot(aurasToAdd, foldersToAdd)
        {
            AurasToRemove = removeAuras,
            FoldersToRemove = removeFolders,
        };
     }
}
