/*
 * Keeps a cache of desktop windows keyed by native handle. RefreshWindows reconciles the cache
 * against the window seeker's latest scan and skips any handle found in the blacklist cache.
 * Lookups by handle, including the foreground window, read that cache first and fall back to the
 * handle provider. A second class combines a changeable list of window filters into one filter
 * that matches when any member matches, and republishes that filter on every list change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Interop;
using DynamicData;
using DynamicData.Binding;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using LorraLia.Shared.Services;
using PoeShared.Services;
using PoeShared.WindowSeekers;
using ReactiveUI;

namespace LorraLia.UI.Core.Services;

internal sealed class WindowListProvider : DisposableReactiveObject, IWindowListProvider
{
    private static readonly IFluentLog Log = typeof(WindowListProvider).PrepareLogger();
    /// <summary>
    /// Two entries are equal only when both handle and title agree, so a retitled window counts as
    /// removed and re-added on refresh. Hashing uses the handle alone, which stays consistent with
    /// that equality.
    /// </summary>
    private static readonly IEqualityComparer<IWindowHandle> HandleEqualityComparerByTitle =
        new WindowHandleEqualityComparer();

    private static readonly IComparer<IWindowHandle> TitleExtendedComparer = new SortExpressionComparer<IWindowHandle>()
        .ThenByAscending(x => x.Title)
        .ThenByAscending(x => x.Title?.Length ?? int.MaxValue);

    private static readonly LambdaWindowListFilter OnlyWithTitle =
        new(x => string.IsNullOrEmpty(x.Title));

    private readonly NamedLock rescanLock = new();
    /// <summary>
    /// Entries are keyed by the handle read through IWin32Window, so adding an entry whose handle
    /// is already cached replaces the old entry.
    /// </summary>
    private readonly SourceCache<IWindowHandle, IntPtr> allWindows = new(x => ((IWin32Window) x).Handle);
    private readonly SourceCache<IWindowHandle, IntPtr> blacklistedWindows = new(x => ((IWin32Window) x).Handle);
    private readonly IWindowHandleProvider windowHandleProvider;
    private readonly IWindowSeeker windowSeeker;

    private readonly ReadOnlyObservableCollection<IWindowHandle> allWindowList;
    private readonly ReadOnlyObservableCollection<IWindowHandle> windowList;
    private readonly ReadOnlyObservableCollection<IWindowHandle> blacklistedWindowList;
    private readonly IObservableCache<IWindowHandle, IntPtr> ignoredWindowList;
    
    /// <summary>
    /// A handle missing from the cache is resolved through the handle provider on every call, and
    /// the result is not stored in the cache.
    /// </summary>
    public IWindowHandle ResolveByHandle(IntPtr windowHandle)
    {
        var cachedValue = allWindows.Lookup(windowHandle);
        return cachedValue.HasValue ? cachedValue.Value : windowHandleProvider.GetByWindowHandle(windowHandle);
    }

    public IWindowHandle GetForegroundWindow()
    {
        var hWnd = UnsafeNative.GetForegroundWindow();
        return ResolveByHandle(hWnd);
    }

    public ReadOnlyObservableCollection<IWindowHandle> AllWindowList => allWindowList;

    public ReadOnlyObservableCollection<IWindowHandle> WindowList => windowList;
    
    public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => blacklistedWindowList;
    
    public IObservableCache<IWindowHandle, IntPtr> IgnoredWindows => ignoredWindowList;

    public void RefreshWindows()
    {
        Log.Debug(() => "Updating window list");
        // The lock is held until the method returns, so overlapping refreshes run one after
        // another instead of diffing against a half-updated cache.
        using var _ = rescanLock.Enter();
        {
            Log.Debug(() => "Collecting window list");
            windowSeeker.Refresh();
            Log.Debug(() => "Collection of window list is complete");
            
            // Blacklisted handles are dropped before the diff, so they never enter the cache even
            // when the seeker reports them.
            var collected = windowSeeker.Windows.Where(x => !blacklistedWindows.Lookup(x.Handle).HasValue).ToArray();
            var cachedValues = allWindows.Items.ToArray();
            var added = collected.Except(cachedValues, HandleEqualityComparerByTitle).ToArray();
            var removed = cachedValues.Except(collected, HandleEqualityComparerByTitle).ToArray();
            // Removal must run before adding. A retitled window appears in both sets under the
            // same key, and reversing the order would delete the fresh entry that was just added.
            if (removed.Any())
            {
                Log.Debug(() => $"Removing windows from list - {removed.DumpToText()}");
                allWindows.Remove(removed);
            }

            if (added.Any())
            {
                Log.Debug(() => $"Adding windows to list - {added.DumpToText()}");
                allWindows.AddOrUpdate(added);
            }

            Log.Debug(() => "Finished window list update");
        }
    }

    private sealed class WindowHandleEqualityComparer : IEqualityComparer<IWindowHandle>
    {
        public bool Equals(IWindowHandle x, IWindowHandle y)
        {
            return x?.Handle == y?.Handle && string.Compare(x?.Title, y?.Title, StringComparison.Ordinal) == 0;
        }

        public int GetHashCode(IWindowHandle obj)
        {
            return HashCode.Combine(obj.Handle);
        }
    }
}

internal sealed class WindowListFilterProvider : DisposableReactiveObject, IWindowListFilterProvider
{
    private static readonly IFluentLog Log = typeof(WindowListFilterProvider).PrepareLogger();

    private readonly SourceListEx<IWindowListFilter> filterList = new();
    private readonly ObservableAsPropertyHelper<IWindowListFilter> filterProperty;

    public WindowListFilterProvider()
    {
        var dynamicCombinedFilter = filterList
            .Connect()
            .Select(_ =>
            {
                // The filters are copied into an array each time the list changes, so the
                // published filter keeps that fixed set. With an empty list, Any returns false and
                // the combined filter matches no window.
                var filters = filterList.Items.ToArray();
                return new LambdaWindowListFilter(
                    x => filters.Any(filter => filter.IsMatch(x)));
            })
            .ToProperty(this, x => x.Filter);
        filterProperty = dynamicCombinedFilter;
    }

    public IWindowListFilter Filter => filterProperty.Value;
}
