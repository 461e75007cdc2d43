/*
 * Closes aura tabs one after another while the UI latch reports busy. It reopens the last entry of
 * closedTabs by re-importing its saved properties, and it hands out a disposable lock taken from
 * the concurrency limiter.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.ImportExport;
using PoeShared.Scaffolding.WPF;

namespace LorraLia.UI.Core.Services;

internal sealed partial class AuraSyncService
{
    private async Task CloseTabsAsync(IReadOnlyList<IAuraTreeAura> tabs, bool ignorePermissionChecks)
    {
        // The busy scope ends only when the method returns, so the UI stays busy until every tab
        // has been removed.
        using var _ = ((IBusyController)uiLatch).Busy();
        log.Debug(() => $"Closing {tabs.Count} tab(s)...");
        foreach (var tab in tabs)
        {
            // Each removal is awaited before the next one starts, so tabs are removed in list
            // order and never concurrently.
            await RemoveTab(tab, ignorePermissionChecks);
        }
    }

    private async Task<IDisposable> AcquireLockAsync(CancellationToken cancellationToken)
    {
        await concurrencyLimiter.WaitAsync(cancellationToken);

        // Disposing the returned handle calls ReleaseLatch.
        return Disposable.Create(ReleaseLatch);
    }

    private async Task UndoCloseTabAsync()
    {
        if (!CanUndoCloseTab())
        {
            return;
        }

        var auraProperties = closedTabs.PopBack();
        await FindAurasAsync(new ImportOptions(new[] { auraProperties }));
        // PopBack shrank closedTabs, so the command's enabled state may have changed.
        UndoCloseTabCommand.RaiseCanExecuteChanged();
    }
}
