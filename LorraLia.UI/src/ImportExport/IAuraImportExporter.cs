/*
 * Resolves import conflicts and builds export entries. ResolveImportConflicts takes existing tabs
 * keyed by id, folders keyed by path and a ConflictResolution choice. BuildExportItems combines
 * auras, folders and their properties into ImportConflict entries. ImportConflictType names the
 * same two keys, id and path, plus None.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using DynamicData;
using log4net;
using PoeShared.Scaffolding;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.AuraTree.ViewModels;

namespace LorraLia.UI.ImportExport
{
    internal interface IAuraImportExporter
    {
        Task<AuraTreeSnapshot> ResolveImportConflicts(AuraTreeSnapshot snapshot,
            IObservableCache<IAuraTreeAura, string> tabListById, IObservableCache<IAuraFolderModel, string> foldersByPath,
            ConflictResolution conflictResolution);
        
        IEnumerable<ImportConflict> BuildExportItems(IEnumerable<IAuraTreeAura> auras, IEnumerable<IAuraFolderModel> folders,
            IEnumerable<OverlayAuraProperties> auraProperties, IEnumerable<AuraFolderProperties> folderProperties);
    }

    internal enum ImportConflictType
    {
        None,
        ById,
        ByPath
    }
}
