/*
 * Copies an aura or a whole folder from the aura tree by turning the selection into an
 * AuraTreeSnapshot, giving its auras new ids, resolving conflicts and passing the result on
 * through ImportOptions. Folders holding more than retryLimit auras first need the user's
 * confirmation.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.ImportExport;
using Humanizer;
using PoeShared.Dialogs.Services;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraSyncService : CloseableReactiveObject, IEyeAuraWorkspace, ISharedContext, IPauseController, INotifyPropertyChanged, IBusyController
{
    public async Task Duplicate(object arg)
    {
        using (var timer = new BenchmarkTimer($"Dump auras {arg}", log))
        {
            // A null argument ends the call quietly, with no error.
            if (arg == null)
            {
                return;
            }

            AuraTreeSnapshot snapshot;
            // Single auras and aura nodes skip the count and the confirmation step.
            if (arg is IAuraTreeAuraNode || arg is IAuraTreeAura)
            {
                log.Info(() => $"[DUMP] Got dump arguments: {arg.GetType()} '{arg}'");
                snapshot = new AuraTreeSnapshot(treeBuilder.Deserialize(arg));
            }
            else
            {
                var folder = arg as IAuraTreeFolderNode;
                if (folder == null)
                {
                    // Any argument other than an aura, an aura node or a folder node throws.
                    throw new NotSupportedException($"Invalid argument type {arg}");
                }

                var auraCount = folder.FindChildrenOfType<IAuraTreeAuraNode>().Count();
                log.Debug(() => $"[DUMP] Folder {folder.Folder.FullPath} contains {auraCount} auras");
                snapshot = new AuraTreeSnapshot(treeBuilder.Deserialize(arg));

                // The check is strict: a folder holding exactly retryLimit auras is copied without
                // asking. The snapshot is already built, so a cancel simply drops it.
                if (auraCount > retryLimit)
                {
                    log.Info("[DUMP] Folder is large, asking for confirmation");
                    var confirmed = await messageBox.ShowConfirmation(
                        "Copy folder",
                        $"Folder {folder.Folder.FullPath} contains {"aura".ToQuantity(auraCount, ShowQuantityAs.Numeric)}, do you want to copy it?");
                    if (!confirmed)
                    {
                        log.Info("[DUMP] Copy cancelled by user");
                        return;
                    }

                    log.Info("[DUMP] Copy confirmed by user");
                }
            }

            // CopyAll is only the default handed to the resolver.
            var resolved = await ResolveConflictAsync(snapshot, ConflictResolution.CopyAll);
            var auras = await FindAurasAsync(new ImportOptions(resolved));

            log.Info("[DUMP] Processing complete, imported " + "aura".ToQuantity(auras.Count, ShowQuantityAs.Numeric));
        }
    }

    public async Task<AuraTreeSnapshot> ResolveConflictAsync(AuraTreeSnapshot properties, ConflictResolution defaultResolution)
    {
        // Ids are replaced before conflict resolution, so the resolver sees the copies under their
        // new ids.
        AssignNewIds(properties.Auras);
        return await importExporter.ResolveImportConflicts(properties, tabsByPathSource, FoldersById, defaultResolution);
    }
}
