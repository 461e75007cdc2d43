/*
 * Removes or refreshes aura folders and removes single tabs for the sync service. Deleting a
 * folder runs in a fixed order: confirm with the user if the folder is locked, stop its sync,
 * close its tabs, then delete it from the selection tracker. A folder modification looks the
 * folder up by id and re-imports its data. Removing a tab checks its parent's lock, moves the
 * selection to a neighbouring sibling or to the parent folder, removes the tab from the source
 * list and appends its properties to closedTabs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services.Exceptions;
using PoeShared;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraSyncService
{
    /// <summary>
    /// Sync is stopped after the lock check, so a cancelled confirmation leaves the folder
    /// synchronized.
    /// </summary>
    public async Task ResolveFolderDeletion(IAuraFolderModel folder)
    {
        log.Debug(() => $"[ResolveFolderDeletion] Folder: {folder}");
        // Any edit mode other than the default counts as locked, and only a locked folder needs
        // confirmation.
        if (folder.EffectiveEditMode != default(AuraEditMode))
        {
            var confirmed = await messageBox.ShowConfirmation("Permission required", $"Remove LOCKED folder '{folder.FullPath}'? This operation is not reversible, do you wish to proceed?");
            if (confirmed == false)
            {
                log.Warn(() => $"[ResolveFolderDeletion] User cancelled the removal of folder {folder}");
                // Cancellation is reported by throwing, so callers must treat the exception as
                // "folder kept"; no tabs have been removed and its sync is kept at this point.
                throw new InvalidOperationException($"User cancelled the removal of folder {folder}");
            }
        }

        // The lookup yields an optional value, so StopSync is called only for folders that
        // currently have a sync.
        var sync = syncService.SyncByFolder.Lookup(folder);
        if (sync.HasValue)
        {
            log.Debug(() => $"[ResolveFolderDeletion] Folder {folder} is synchronized, stopping synchronization");
            syncService.StopSync(folder);
            log.Debug(() => $"[ResolveFolderDeletion] Stopped synchronization of folder {folder}");
        }

        var tabs = GetTabsByPath(folder.FullPath);
        log.Debug(() => $"[ResolveFolderDeletion] Removing tabs of folder {folder}");
        // A confirmed removal of a locked folder removes its tabs despite the lock.
        await CloseTabsAsync(tabs, folder.EffectiveEditMode != default(AuraEditMode));

        // The tracker entry is deleted only after the tabs are closed, so if CloseTabsAsync
        // throws, the folder stays in the tracker.
        tabSelectionTracker.DeleteFolder(folder.FullPath);
        log.Debug(() => $"[ResolveFolderDeletion] Removed folder {folder}");
    }

    public async Task ResolveFolderModification(string folderId)
    {
        log.Debug(() => $"[ResolveFolderModification] Folder id: {folderId}");

        // An unknown id throws OperationFailedException instead of skipping the import.
        var folder = tabSelectionTracker.FoldersById.Lookup(folderId)
            .ValueOrThrow(() => new OperationFailedException($"[ResolveFolderModification] No folder found with id {folderId}"));

        await FetchAndImportExportableData(folder);
    }

    #region TabManagement

    public async Task RemoveTab(IAuraTreeAura tab, bool ignorePermissionChecks = false)
    {
        Guard.ArgumentNotNull(tab, nameof(tab));
        using var timer = new BenchmarkTimer($"Removing tab {tab}", log, "RemoveTabMethod");
        // Both the busy latch and the timer are disposed when the method exits, including when it
        // exits by an exception.
        using var busy = uiLatch.Busy();

        log.Debug(() => $"[RemoveTabCommand] Request to remove tab {tab}");
        // Both the effective and the own edit mode are checked. A tab without a parent folder is
        // never blocked.
        if (!ignorePermissionChecks && tab.ParentFolder != null && (tab.ParentFolder.EffectiveEditMode != default(AuraEditMode) || tab.ParentFolder.EditMode != default(AuraEditMode)))
        {
            log.Warn(() => $"[RemoveTabCommand] Parent folder {tab.ParentFolder} is locked, cannot remove tab {tab}");
            throw new InvalidOperationException($"Parent folder {tab.ParentFolder} is locked");
        }

        if (tab.IsSelected)
        {
            log.Debug(() => $"[RemoveTabCommand] Tab {tab} is selected, selecting next one");
            // Index is the position among tabs with the same parent, in TabListByPath order, not
            // the position in the whole list.
            var siblings = TabListByPath.Items
                .Where(x => x.ParentFolder == tab.ParentFolder)
                .Select((x, idx) => new KeyIndexPair<IAuraTreeAura, int>(x, idx))
                .ToArray();
            var current = siblings.FirstOrDefault(x => x.Key == tab);
            if (current != null)
            {
                log.Debug(() => $"[RemoveTabCommand] Tab {tab} has index {current.Index} among {siblings.Length} tabs");
                // With siblings A, B and C, removing A (index 0) selects B, removing B selects A,
                // and removing C selects B. A tab with no siblings gets null here.
                var tabToSelect = current.Index == 0
                    ? siblings.FirstOrDefault(x => x.Index > current.Index)
                    : siblings.LastOrDefault(x => x.Index < current.Index);
                if (tabToSelect == null)
                {
                    if (tab.ParentFolder != null)
                    {
                        log.Debug(() => $"[RemoveTabCommand] No other tab found, selecting parent folder {tab.ParentFolder}");
                        // The tab is deselected before the next item is selected.
                        tab.IsSelected = false;
                        tab.ParentFolder.IsSelected = true;
                    }
                    else
                    {
                        log.Warn($"[RemoveTabCommand] Tab is not inside a folder, cannot select next tab: {tab}");
                    }
                }
                else
                {
                    log.Debug(() => $"[RemoveTabCommand] Found next candidate: {tabToSelect.Key}");
                    tab.IsSelected = false;
                    tabToSelect.Key.IsSelected = true;
                }
            }
            else
            {
                log.Warn($"[RemoveTabCommand] Failed to find the tab among its siblings:\n{siblings.DumpToTable("Tabs")}");
            }
        }

        // The tab is removed even when no replacement selection could be found.
        tabsByPathSource.Remove(tab);
        timer.Step($"Tab removed, {tabsByPathSource.Count} tabs left");
        var properties = ((IAuraModel<OverlayAuraProperties>)tab).Properties;
        // Only the tab's properties are kept, appended at the back of closedTabs, so the most
        // recently closed tab is last.
        closedTabs.PushBack(properties);
    }

    #endregion
}
