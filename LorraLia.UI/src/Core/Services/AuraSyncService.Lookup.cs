/*
 * Looks up aura and folder view models for the entries in import options. Each bulk lookup first
 * awaits RemoveFoldersAsync on the same options, then maps entries by id and drops those with no
 * match. Folder creation and path lookup go to tabSelectionTracker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;


namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraSyncService : CloseableReactiveObject, IEyeAuraWorkspace, ISharedContext, IPauseController, INotifyPropertyChanged, IBusyController
{
    private async Task<IAuraViewModel> FindAuraAsync(OverlayAuraProperties auraProperties)
    {
        // Wraps the one set of properties in import options; Single throws when no aura matches,
        // because unmatched entries are filtered out.
        return (await FindAurasAsync(new ImportOptions(new[] { auraProperties }))).Single();
    }

    public async Task<IReadOnlyList<IAuraTreeAura>> FindAurasAsync(ImportOptions parameters)
    {
        await RemoveFoldersAsync(parameters);
        // FindTabById yields an Optional; entries without a value are skipped, so the result can
        // be shorter than Data.Auras.
        return parameters.Data.Auras.Select(FindTabById).Where(x => x.HasValue).Select(x => x.Value).ToArray();
    }

    private async Task<IAuraFolderModel> GetAuraFolderAsync(AuraFolderProperties folderProperties)
    {
        return tabSelectionTracker.CreateFolder(folderProperties);
    }

    public async Task<IReadOnlyList<IAuraFolderModel>> FindFoldersAsync(ImportOptions parameters)
    {
        await RemoveFoldersAsync(parameters);
        return parameters.Data.Folders.Select(FindFolderById).Where(x => x.HasValue).Select(x => x.Value).ToArray();
    }

    private async Task<IAuraFolderModel> GetAuraFolderByPathAsync(string path)
    {
        return tabSelectionTracker.GetFolderByPath(path);
    }
}
