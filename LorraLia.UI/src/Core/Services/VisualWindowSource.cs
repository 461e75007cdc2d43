/*
 * Keeps an observable cache of windows, keyed by handle, that is rebuilt on demand from the window
 * seeker, leaving out any handle in the blacklist cache. RefreshWindows holds a lock, compares the
 * seeker's current windows with the cache, and applies only the removals and additions.
 * Subscribers therefore receive incremental changes. Handle lookups check the cache first and fall
 * back to the handle provider for windows the cache does not hold.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using LorraLia.Shared.Services;
using PoeShared.Native;
using PoeShared.WindowSeekers;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Core.Services;

internal sealed class VisualWindowSource : DisposableReactiveObject, IWindowListProvider
{
    private static readonly IFluentLog Log = typeof(VisualWindowSource).PrepareLogger();
    /// <summary>
    /// Two handles count as equal when their Handle values match; two nulls also compare as equal,
    /// because null == null is true.
    /// </summary>
    private static readonly IEqualityComparer<IWindowHandle> DistinctComparer = new LambdaComparer<IWindowHandle>((x, y) => x?.Handle == y?.Handle);
    /// <summary>
    /// Orders windows by title, then by title length, creation time and process id, so that windows
    /// with equal titles still get a stable order.
    /// </summary>
    private static readonly IComparer<IWindowHandle> TitleComparer = SortExpressionComparer<IWindowHandle>.Ascending(x => x.Title).ThenByAscending(x => x.Title.Length).ThenByAscending(x => x.CreatedAt).ThenByAscending(x => x.Title).ThenByAscending(x => x.ProcessId);
    private static readonly LambdaWindowHandleMatcher IgnoreAllWindowsRule = new();
    private readonly NamedLock sync = new();

    /// <summary>
    /// Keyed by Handle, so AddOrUpdate with a handle that is already present replaces the entry
    /// instead of adding a duplicate.
    /// </summary>
    private readonly SourceCache<IWindowHandle, nint> generatedWindowList = new(x => x.Handle);
    private readonly SourceCache<IWindowHandle, nint> blacklistedWindowList = new(x => x.Handle);
    
    private readonly IWindowHandleProvider windowHandleProvider;
    private readonly IWindowSeeker windowSeeker;

    private readonly ReadOnlyObservableCollection<IWindowHandle> allWindowList;
    private readonly ReadOnlyObservableCollection<IWindowHandle> windowList;
    private readonly ReadOnlyObservableCollection<IWindowHandle> blacklistedWindows;
    private readonly IObservableCache<IWindowHandle, nint> ignoredWindows;

    public IWindowHandle ResolveByHandle(nint handle)
    {
        // A handle that is not in the generated list, for example one that has not appeared since
        // the last refresh, is resolved through the provider instead.
        return generatedWindowList.Lookup(handle).ValueOr(() => windowHandleProvider.GetByWindowHandle(handle));
    }

    public IWindowHandle GetForegroundWindow()
    {
        var foregroundWindowHandle = UnsafeNative.GetForegroundWindow();
        return this.ResolveByHandle(foregroundWindowHandle);
    }

    public ReadOnlyObservableCollection<IWindowHandle> AllWindowList => allWindowList;

    public ReadOnlyObservableCollection<IWindowHandle> WindowList => windowList;
    
    public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => blacklistedWindows;
    
    public IObservableCache<IWindowHandle, nint> IgnoredWindows => ignoredWindows;

    public void RefreshWindows()
    {
        Log.Debug(() => "Refreshing..");
        // Serialises refreshes, so that two concurrent calls cannot compute diffs against the same
        // cache snapshot and apply conflicting changes.
        using var lck = sync.Enter();
        Log.Debug(() => "Refreshing window seeker..");
        
        windowSeeker.Refresh();
        Log.Debug(() => "Window list refreshed, removing ignored..");
        
        {
            // Blacklisted windows are dropped before the diff, so a window that is blacklisted
            // after it was cached is missing from addedWindows and is removed on this refresh.
            var addedWindows = windowSeeker.Windows.Where(x => !blacklistedWindowList.Lookup(x.Handle).HasValue).ToArray();
            var removedWindows = generatedWindowList.Items.ToArray();
            
            // Example: the cache holds {A,B} and the seeker returns {B,C}, so A is removed and C
            // is added; B is left untouched and keeps its existing cached object.
            var reallyRemovedWindows = removedWindows.Except(addedWindows, DistinctComparer).ToArray();
            var reallyAddedWindows = addedWindows.Except(removedWindows, DistinctComparer).ToArray();
            
            // The cache is changed only when there is something to remove or add.
            if (reallyRemovedWindows.Any())
            {
                Log.Debug(() => $"Removing {reallyRemovedWindows.Length} dead windows..");
                generatedWindowList.Remove(reallyRemovedWindows);
            }

            if (reallyAddedWindows.Any())
            {
                Log.Debug(() => $"Registering {reallyAddedWindows.Length} new windows..");
                generatedWindowList.AddOrUpdate(reallyAddedWindows);
            }
        }
        Log.Debug(() => "Refresh completed");
    }
}
