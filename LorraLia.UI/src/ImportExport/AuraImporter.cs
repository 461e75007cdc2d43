/*
 * Finds clashes between imported auras and folders and the items already in the tree, and resolves
 * them one at a time. An item clashes when its id matches, or else when its full path matches,
 * ignoring case. ResolveImportConflicts either applies a fixed "All" choice or asks the user in a
 * message box for each conflict, then hands off to ResolveConflicts. That loop works on copies of
 * the existing items, keyed by path, and on copies of the imported lists. After each decision it
 * recomputes the conflicts, until none remain or the user cancels. Picking any "All" option
 * applies it to every later conflict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.ImportExport;

internal sealed partial class AuraImporter : DisposableReactiveObjectWithLogger, IAuraImportExporter
{
    /// <summary>
    /// Supplies fresh ids when a Copy resolution has to give an imported item a new id.
    /// </summary>
    private readonly IUniqueIdGenerator idGenerator;
    private readonly IMessageBoxService messageBoxService;
    /// <summary>
    /// Choices shown in the conflict dialog; each Value is the ConflictResolution that the dialog
    /// result is cast back to in ResolveImportConflicts.
    /// </summary>
    private static readonly MessageBoxElement[] ActionsList = new[]
    {
        new MessageBoxElement() {Caption = "Ignore", Value = ConflictResolution.Ignore},
        new MessageBoxElement() {Caption = "Replace", Value = ConflictResolution.Replace},
        new MessageBoxElement() {Caption = "Create Copy", Value = ConflictResolution.Copy},
        new MessageBoxElement() {Caption = "Ignore All", Value = ConflictResolution.IgnoreAll},
        new MessageBoxElement() {Caption = "Replace All", Value = ConflictResolution.ReplaceAll},
        new MessageBoxElement() {Caption = "Create Copy All", Value = ConflictResolution.CopyAll},
        new MessageBoxElement() {Caption = "Cancel", Value = ConflictResolution.Cancel},
    };

    public AuraImporter(IUniqueIdGenerator idGenerator, IMessageBoxService messageBoxService)
    {
        this.idGenerator = idGenerator;
        this.messageBoxService = messageBoxService;
    }

    /// <summary>
    /// The validation runs as soon as this is called, but the four conflict queries are deferred
    /// and only run when the result is enumerated. Each imported item yields at most one conflict
    /// per group, taken from the first existing item that matches it by id or path. ConflictType is
    /// then recomputed for that pair, so a pair matching on both id and path is reported as ById.
    /// </summary>
    public IEnumerable<ImportConflict> BuildExportItems(IEnumerable<IAuraTreeAura> tabListById,
        IEnumerable<IAuraFolderModel> foldersById,
        IEnumerable<OverlayAuraProperties> auras,
        IEnumerable<AuraFolderProperties> folders)
    {
        var invalidAuras = auras.Where(x => !x.IsValid).ToArray();
        if (invalidAuras.Any())
        {
            throw new ArgumentException("Invalid auras: " + invalidAuras.DumpToTable(", "));
        }

        var invalidFolders = folders.Where(x => !x.IsValid).ToArray();
        if (invalidFolders.Any())
        {
            throw new ArgumentException("Invalid folders: " + invalidFolders.DumpToTable(", "));
        }

        var conflictingTabs = auras.Select(auraProperties => new
        {
            auraProperties,
            existingAura = tabListById.FirstOrDefault(tabM => GetAuraConflictType(tabM, auraProperties) != ImportConflictType.None)
        }).Where(x => x.existingAura != null).Select(x => new ExistingAuraConflict
        {
            Aura = x.auraProperties,
            ExistingAura = x.existingAura,
            ConflictType = GetAuraConflictType(x.existingAura, x.auraProperties)
        });
        // Imported auras are also checked against existing folders with the aura rule. An aura
        // whose path equals an existing folder's path therefore conflicts too.
        var confictingFolders = auras.Select(auraProperties => new
        {
            auraProperties,
            existingFolder = foldersById.FirstOrDefault(existing => GetAuraConflictType(existing, auraProperties) != ImportConflictType.None)
        }).Where(x => x.existingFolder != null).Select(x => new ExistingFolderConflict
        {
            Aura = x.auraProperties,
            ExistingFolder = x.existingFolder,
            ConflictType = GetAuraConflictType(x.existingFolder, x.auraProperties)
        });
        var conflictingFoldersItems = folders.Select(folderProperties => new
        {
            folderProperties,
            existingFolder = foldersById.FirstOrDefault(existing => GetFolderConflictType(existing, folderProperties) != ImportConflictType.None)
        }).Where(x => x.existingFolder != null).Select(x => new FolderExistingFolderConflict
        {
            Folder = x.folderProperties,
            ExistingFolder = x.existingFolder,
            ConflictType = GetFolderConflictType(x.existingFolder, x.folderProperties)
        });
        // Imported folders are checked against existing auras, the mirror of the
        // aura-versus-folder check.
        var conflictingTab2 = folders.Select(folderProperties => new
        {
            folderProperties,
            existingAura = tabListById.FirstOrDefault(existing => GetFolderConflictType(existing, folderProperties) != ImportConflictType.None)
        }).Where(x => x.existingAura != null).Select(x => new FolderExistingAuraConflict()
        {
            Folder = x.folderProperties,
            ExistingAura = x.existingAura,
            ConflictType = GetFolderConflictType(x.existingAura, x.folderProperties),
        });
        // The order of concatenation decides which conflict is handled first. Folder-versus-folder
        // comes first, then folder-versus-aura, then aura-versus-aura, and last
        // aura-versus-folder.
        return conflictingFoldersItems
            .Concat<ImportConflict>(conflictingTab2)
            .Concat(conflictingTabs)
            .Concat(confictingFolders);
    }

    /// <summary>
    /// Takes only the first conflict. Because the LINQ queries are deferred, enumeration stops
    /// there rather than building every conflict.
    /// </summary>
    private bool TryGetConflict(IEnumerable<IAuraTreeAura> tabListById,
        IEnumerable<IAuraFolderModel> foldersById,
        IEnumerable<OverlayAuraProperties> auras,
        IEnumerable<AuraFolderProperties> folders,
        out ImportConflict conflict)
    {
        conflict = BuildExportItems(tabListById, foldersById, auras, folders).FirstOrDefault();
        return conflict != null;
    }

    public async Task<AuraTreeSnapshot> ResolveImportConflicts(AuraTreeSnapshot data,
        IObservableCache<IAuraTreeAura, string> tabListById,
        IObservableCache<IAuraFolderModel, string> foldersById,
        ConflictResolution defaultSolution)
    {
        // Only None or one of the three "All" values is accepted; passing, say, Replace throws
        // ArgumentOutOfRangeException.
        if (defaultSolution != ConflictResolution.None && defaultSolution is not (ConflictResolution.CopyAll or ConflictResolution.ReplaceAll or ConflictResolution.IgnoreAll))
        {
            throw new ArgumentOutOfRangeException(nameof(defaultSolution), defaultSolution, "Default solution is not supported");
        }

        return await ResolveConflicts(data, tabListById, foldersById, async conflict =>
        {
            if (defaultSolution != ConflictResolution.None)
            {
                return defaultSolution;
            }

            var result = await messageBoxService.ShowMessageBox("Import conflict", $"{GetConflictDescription(conflict)}. What to do?", "", true, ActionsList);
            // A dialog closed without a choice (null Item1) is treated as Cancel.
            return (ConflictResolution) (result.Item1?.Value ?? ConflictResolution.Cancel);
        }, defaultSolution);
    }

    public async Task<AuraTreeSnapshot> ResolveConflicts(AuraTreeSnapshot data,
        IObservableCache<IAuraTreeAura, string> tabListById,
        IObservableCache<IAuraFolderModel, string> foldersById,
        Func<ImportConflict, Task<ConflictResolution>> solutionProvider,
        ConflictResolution defaultSolution)
    {
        // Existing auras and folders are keyed by FullPath so that Replace can drop them by path
        // and Copy can test candidate names against the keys.
        var tabs = tabListById.Items.ToDictionaryWithReplacement(x => x.FullPath, x => x);
        var folders = foldersById.Items.ToDictionaryWithReplacement(x => x.FullPath, x => x);
        var aurasToRemove = new List<string>(data.AurasToRemove);
        var foldersToRemove = new List<string>(data.FoldersToRemove);
        var newAuras = new List<OverlayAuraProperties>(data.Auras);
        var newFolders = new List<AuraFolderProperties>(data.Folders);
        // Built over the working lists and passed to the path rebaser when a Copy needs a new id
        // or folder path.
        var tree = new AuraTreeConfig(newAuras, newFolders);
        // Each pass handles exactly one conflict, then recomputes all conflicts from the updated
        // state. Every resolution removes or alters one side of the clash, and Cancel or an
        // unsupported choice leaves the loop.
        while (true)
        {
            if (!TryGetConflict(tabs.Values, folders.Values, newAuras, newFolders, out var conflict))
            {
                break;
            }

            Log.Debug(() => $"Processing conflict: {conflict}");
            // Once a default is set, either passed in or picked as an "All" option, the provider
            // is not called again.
            var solution = defaultSolution == ConflictResolution.None ? await solutionProvider(conflict) : defaultSolution;
            if (solution is ConflictResolution.CopyAll or ConflictResolution.ReplaceAll or ConflictResolution.IgnoreAll)
            {
                Log.Debug(() => $"Setting default solution: {solution}");
                defaultSolution = solution;
            }
            
            switch (solution)
            {
                // Replace keeps the imported item and removes the existing one from the working
                // dictionary, so it no longer clashes. The existing item's Id is queued in the
                // removal lists of the returned snapshot.
                case ConflictResolution.Replace:
                case ConflictResolution.ReplaceAll:
                {
                    if (conflict is ExistingAuraConflict conflictAura)
                    {
                        Log.Debug(() => $"Replacing existing: {conflictAura}");
                        tabs.Remove(conflictAura.ExistingAura.FullPath);
                        aurasToRemove.Add(conflictAura.ExistingAura.Id);
                    }
                    else if (conflict is ExistingFolderConflict conflictFolderAura)
                    {
                        Log.Debug(() => $"Replacing existing: {conflictFolderAura}");
                        folders.Remove(conflictFolderAura.ExistingFolder.FullPath);
                        foldersToRemove.Add(conflictFolderAura.ExistingFolder.Id);
                    }
                    else if (conflict is FolderExistingFolderConflict conflictFolder)
                    {
                        Log.Debug(() => $"Replacing existing: {conflictFolder}");
                        folders.Remove(conflictFolder.ExistingFolder.FullPath);
                        foldersToRemove.Add(conflictFolder.ExistingFolder.Id);
                    }
                    else if (conflict is FolderExistingAuraConflict conflictTabFolder)
                    {
                        Log.Debug(() => $"Replacing existing: {conflictTabFolder}");
                        tabs.Remove(conflictTabFolder.ExistingAura.FullPath);
                        aurasToRemove.Add(conflictTabFolder.ExistingAura.Id);
                    }
                    else
                    {
                        throw new NotSupportedException($"Conflict resolution {conflict} is not supported");
                    }

                    break;
                }
                case ConflictResolution.Copy:
                case ConflictResolution.CopyAll:
                {
                    // Copy keeps both items and moves the imported one aside. For ById it gets a
                    // fresh id, rebased through the tree. For ByPath it gets a new path.
                    if (conflict is AuraImportConflict currentImportConflict)
                    {
                        Log.Debug(() => $"Creating copy for conflict item: {currentImportConflict}");
                        if (currentImportConflict.ConflictType == ImportConflictType.ById)
                        {
                            var newId = idGenerator.Next();
                            Log.Debug(() => $"Creating copy using ID: {newId}");
                            AuraTreePathRebaser.RebaseTreePathsWithLog(currentImportConflict.Aura.Id, newId, tree);
                        }
                        else if (currentImportConflict.ConflictType == ImportConflictType.ByPath)
                        {
                            // The candidate is Path.Combine of Path (null treated as empty) and
                            // Name. GenerateValidName accepts a name only if no existing aura or
                            // folder path equals it, ignoring case. Other imported items are not
                            // checked here; a clash with an existing item is found again on the
                            // next pass.
                            var newPath = PathUtils.GenerateValidName(System.IO.Path.Combine(currentImportConflict.Aura.Path ?? string.Empty, currentImportConflict.Aura.Name), x => !tabs.Keys.Contains(x, StringComparer.OrdinalIgnoreCase) && !folders.Keys.Contains(x, StringComparer.OrdinalIgnoreCase));
                            Log.Debug(() => $"Changing path to: {newPath}");
                            currentImportConflict.Aura.FullPath = newPath;
                        }
                    }
                    else if (conflict is FolderImportConflict folderConflict)
                    {
                        Log.Debug(() => $"Creating copy for folder conflict item: {folderConflict}");
                        if (folderConflict.ConflictType == ImportConflictType.ById)
                        {
                            var newId = idGenerator.Next("new-folder-for-paste");
                            Log.Debug(() => $"Creating copy using ID: {newId}");
                            AuraTreePathRebaser.RebaseTreePathsWithLog(folderConflict.Folder.Id, newId, tree);
                        }
                        else if (folderConflict.ConflictType == ImportConflictType.ByPath)
                        {
                            var newPath = PathUtils.GenerateValidName(System.IO.Path.Combine(folderConflict.Folder.Path ?? string.Empty, folderConflict.Folder.Name), x => !tabs.Keys.Contains(x, StringComparer.OrdinalIgnoreCase) && !folders.Keys.Contains(x, StringComparer.OrdinalIgnoreCase));
                            Log.Debug(() => $"Changing path to: {newPath}");
                            AuraTreePathRebaser.RebaseTreePaths(folderConflict.Folder.FullPath, newPath, tree);
                        }
                    }
                    else
                    {
                        throw new NotSupportedException($"Conflict resolution {conflict} is not supported");
                    }
                    break;
                }
                // Ignore leaves the existing item alone and drops the imported one from the
                // working list, so it is not imported.
                case ConflictResolution.Ignore:
                case ConflictResolution.IgnoreAll:
                {
                    if (conflict is AuraImportConflict conflictItem)
                    {
                        Log.Debug(() => $"Removing conflict item from import list: {conflictItem}");
                        newAuras.Remove(conflictItem.Aura);
                    }
                    else if (conflict is FolderImportConflict conflictFolder)
                    {
                        Log.Debug(() => $"Removing folder conflict item from import list: {conflictFolder}");
                        newFolders.Remove(conflictFolder.Folder);
                    }
                    else
                    {
                        throw new NotSupportedException($"Conflict resolution {conflict} is not supported");
                    }

                    break;
                }
                // Cancel throws away all resolutions made so far and returns
                // AuraTreeSnapshot.Empty, not the input data.
                case ConflictResolution.Cancel:
                {
                    Log.Debug(() => "Skipping conflict resolution...");
                    return AuraTreeSnapshot.Empty;
                }
                // Reached for a value with no case above, for example None returned by the
                // solution provider.
                default:
                    throw new ArgumentOutOfRangeException(nameof(solution), solution, "Conflict resolution is not supported");
            }
        }

        // The with expression keeps every other snapshot member and swaps in the four working
        // lists.
        return data with { Auras = newAuras, Folders = newFolders, AurasToRemove = aurasToRemove, FoldersToRemove = foldersToRemove };
    }

    /// <summary>
    /// Builds the dialog text from whichever of the four conflict kinds was found; any other kind
    /// falls back to ToString.
    /// </summary>
    private static string GetConflictDescription(ImportConflict conflict)
    {
        return conflict switch
        {
            ExistingAuraConflict x => $"Aura {x.Aura.FullPath} clashes {x.ConflictType} with aura {x.ExistingAura.FullPath}",
            ExistingFolderConflict x => $"Aura {x.Aura.FullPath} clashes {x.ConflictType} with folder {x.ExistingFolder.FullPath}",
            FolderExistingAuraConflict x => $"Folder {x.Folder.FullPath} clashes {x.ConflictType} with aura {x.ExistingAura.FullPath}",
            FolderExistingFolderConflict x => $"Folder {x.Folder.FullPath} clashes {x.ConflictType} with folder {x.ExistingFolder.FullPath}",
            _ => conflict.ToString()
        };
    }

    /// <summary>
    /// Id is compared before path, both ordinally ignoring case. For example, ids "abc" and "ABC"
    /// give ById even when the paths differ, and ByPath is only reported when the ids differ.
    /// </summary>
    internal static ImportConflictType GetAuraConflictType(IAuraItemModel model, AuraModelProperties info)
    {
        if (string.Equals(model.Id, info.Id, StringComparison.OrdinalIgnoreCase))
        {
            return ImportConflictType.ById;
        }

        if (string.Equals(model.FullPath, info.FullPath, StringComparison.OrdinalIgnoreCase))
        {
            return ImportConflictType.ByPath;
        }

        return ImportConflictType.None;
    }

    /// <summary>
    /// Same rule as GetAuraConflictType, applied to imported folder properties.
    /// </summary>
    internal static ImportConflictType GetFolderConflictType(IAuraItemModel model, AuraFolderProperties info)
    {
        if (string.Equals(model.Id, info.Id, StringComparison.OrdinalIgnoreCase))
        {
            return ImportConflictType.ById;
        }

        if (string.Equals(model.FullPath, info.FullPath, StringComparison.OrdinalIgnoreCase))
        {
            return ImportConflictType.ByPath;
        }

        return ImportConflictType.None;
    }
}
