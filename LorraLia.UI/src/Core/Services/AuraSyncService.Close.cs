/*
 * Closes aura tabs in response to a tree item. CloseItemAsync picks a path by the argument's
 * runtime type and sends each unsynced case through CloseTabsAsync. CloseTabsAsync asks for
 * confirmation when there are more tabs than retryLimit, then runs the closing through a
 * TabsClosingContext on a Task.Run task. Folder nodes end in ResolveFolderDeletion, either after a
 * confirmation when syncService.SyncByFolder has an entry for the folder, or after the folder's
 * child tabs close. ProcessAuraByIdAsync separately looks up an aura by path and removes it with
 * RemoveTab.
 */
namespace LorraLia.UI.Core.Services
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using DynamicData;
    using DynamicData.Kernel;
    using LorraLia.Shared;
    using LorraLia.UI.AuraTree.ViewModels;
    using LorraLia.UI.Sync;
    using PoeShared.Scaffolding;
    using PoeShared.Scaffolding.WPF;
    using PoeShared.UI;
    using Humanizer;

    internal sealed partial class AuraSyncService : CloseableReactiveObject, IEyeAuraWorkspace, ISharedContext, IPauseController, IBusyController
    {
        #region AuraTabStuff
        
        private async Task CloseItemAsync(object arg)
        {
            // The using declaration disposes the timer when the method exits, and Step is recorded
            // only after a close that succeeded.
            using var benchmark = new BenchmarkTimer($"{LocalizedStrings.hufltysusq(20188)}{arg}", null, LocalizedStrings.hufltysusq(20220));
            // A null argument returns quietly before the switch, so it never reaches the throwing
            // default case.
            if (arg == null)
            {
                return;
            }

            switch (arg)
            {
                // When an object implements more than one of these interfaces, the first matching
                // case wins, so IAuraTreeAura is tested before either node type.
                case IAuraTreeAura aura:
                    if (await CloseTabsAsync(new[] { aura }))
                    {
                        benchmark.Step($"{LocalizedStrings.hufltysusq(20213)}{aura}");
                    }
                    break;
                case IAuraTreeAuraNode auraNode:
                    if (await CloseTabsAsync(new[] { auraNode.Value }))
                    {
                        benchmark.Step($"{LocalizedStrings.hufltysusq(20201)}{auraNode}");
                    }
                    break;
                case IAuraTreeFolderNode folderNode:
                    // A folder under sync is never closed tab by tab here: the user confirms once
                    // and the whole folder is handed to ResolveFolderDeletion, and declining leaves
                    // everything open.
                    if (syncService.SyncByFolder.TryGetValue(folderNode.Folder, out var syncState))
                    {
                        benchmark.Step($"{LocalizedStrings.hufltysusq(20118)}{folderNode.Folder}{LocalizedStrings.hufltysusq(20110)}{syncState}");
                        if (await messageBox.ShowConfirmation(LocalizedStrings.hufltysusq(20097), LocalizedStrings.hufltysusq(20148)))
                        {
                            await ResolveFolderDeletion(folderNode.Folder);
                        }
                    }
                    else
                    {
                        // The aura values under the folder are gathered into an array, and the
                        // folder is resolved only when CloseTabsAsync returns true.
                        var tabs = ((ITreeViewItemViewModel)folderNode).FindChildrenOfType<IAuraTreeAuraNode>().Select(x => x.Value).ToArray();
                        benchmark.Step($"{LocalizedStrings.hufltysusq(20036)}{tabs.Length}");
                        if (await CloseTabsAsync(tabs))
                        {
                            await ResolveFolderDeletion(folderNode.Folder);
                        }
                    }
                    break;
                default:
                    // Any other non-null argument type is rejected with an exception.
                    throw new ArgumentOutOfRangeException($"{LocalizedStrings.hufltysusq(19990)}{arg}");
            }
        }

        private async Task ProcessAuraByIdAsync(string auraId)
        {
            var context = new AuraLookupContext { Name = auraId };
            // Lookup returns an optional value, and ValueOrThrow raises the exception that the
            // context builds when the key is absent, so RemoveTab only ever gets a found aura.
            var aura = tabsByPathSource.Lookup(context.Name).ValueOrThrow(context.CreateNotFoundException);
            await RemoveTab(aura);
        }

        private async Task<bool> CloseTabsAsync(IAuraTreeAura[] tabs)
        {
            var context = new TabsClosingContext { Owner = this, Auras = tabs };
            // An empty set counts as success, so an empty unsynced folder still reaches
            // ResolveFolderDeletion.
            if (context.Auras.Length == 0)
            {
                return true;
            }

            // The comparison is strict: if retryLimit were 10, closing 11 tabs would prompt and
            // closing 10 would not. Declining returns false, which stops callers from resolving
            // the folder.
            if (context.Auras.Length > retryLimit)
            {
                if (!await messageBox.ShowConfirmation(
                        LocalizedStrings.hufltysusq(20031),
                        LocalizedStrings.hufltysusq(20018) + LocalizedStrings.hufltysusq(20433).ToQuantity(context.Auras.Length, ShowQuantityAs.Numeric) + LocalizedStrings.hufltysusq(20428)))
                {
                    return false;
                }
            }

            // The context's work runs on the thread pool and is awaited, so true is returned only
            // after it completes, and any exception it throws reaches the caller.
            await Task.Run(() => context.ApplyAurasAsync());
            return true;
        }
        #endregion
    }
}
