/*
 * Keeps a live list of desktop windows, minus those the user has blacklisted, and exposes it as
 * sorted, bindable collections. A one-second timer starts at once and calls RefreshWindows. Under
 * a lock, that method asks the window seeker for the current windows, drops blacklisted handles
 * and applies only the difference to allWindowsCache. Three views are bound from the two caches:
 * every cached window, only titled windows, and the blacklist. Lookups by handle use the cache
 * first and fall back to the window provider.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PoeShared.WindowSeekers;

namespace LorraLia.UI.Core.Services;

internal sealed class WindowListProvider : DisposableReactiveObject, IWindowListProvider
{
    private static readonly IFluentLog Log = typeof(WindowListProvider).PrepareLogger();

    /// <summary>
    /// Two windows count as equal only when both the handle and the ordinal title agree, so a
    /// retitled window lands in both the removed and the added sets during a refresh.
    /// </summary>
    private static readonly IEqualityComparer<IWindowHandle> WindowEqualityComparer = new LambdaComparer<IWindowHandle>(IsSameWindow);

    /// <summary>
    /// Orders by title; on the second key a null title ranks as length int.MaxValue.
    /// </summary>
    private static readonly IComparer<IWindowHandle> SortByTitle = new SortExpressionComparer<IWindowHandle>()
        .ThenByAscending(window => window.Title)
        .ThenByAscending(window => (IComparable) (window.Title?.Length ?? int.MaxValue));

    private static readonly LambdaWindowHandleMatcher LambdaMatcher = new LambdaWindowHandleMatcher( window => string.IsNullOrEmpty(window.Title));
    
    private readonly NamedLock gate = new("WindowListProvider");

    /// <summary>
    /// Keyed by handle, so AddOrUpdate replaces the entry for a handle instead of adding a second
    /// one.
    /// </summary>
    private readonly SourceCache<IWindowHandle, IntPtr> allWindowsCache = new(window => window.Handle);
    private readonly SourceCache<IWindowHandle, IntPtr> ignoredWindowsCache = new(window => window.Handle);
    private readonly IWindowHandleProvider windowProvider;
    private readonly IWindowSeeker windowSeeker;
    
    private readonly ReadOnlyObservableCollection<IWindowHandle> allWindows;
    private readonly ReadOnlyObservableCollection<IWindowHandle> visibleWindows;
    private readonly ReadOnlyObservableCollection<IWindowHandle> blacklistedWindows;
    private readonly IObservableCache<IWindowHandle, IntPtr> ignoredWindows;

    public WindowListProvider(IWindowHandleProvider windowProvider, IWindowSeeker windowSeeker)
    {
        this.windowProvider = windowProvider;
        this.windowSeeker = windowSeeker;
        ignoredWindows = ignoredWindowsCache.AsObservableCache().AddTo(Anchors);
        allWindowsCache.Connect()
            .Sort(SortByTitle)
            .Bind(out allWindows)
            .Subscribe()
            .AddTo(Anchors);
        // Windows without a title are not offered to the user.
        allWindowsCache.Connect()
            .Filter(x => !LambdaMatcher.IsMatch(x))
            .Sort(SortByTitle)
            .Bind(out visibleWindows)
            .Subscribe()
            .AddTo(Anchors);
        ignoredWindowsCache.Connect()
            .Sort(SortByTitle)
            .Bind(out blacklistedWindows)
            .Subscribe()
            .AddTo(Anchors);
        // The list follows the desktop's windows.
        Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1))
            .Subscribe(_ => RefreshWindows())
            .AddTo(Anchors);
    }

    public ReadOnlyObservableCollection<IWindowHandle> UserWindows => WindowList;

    public ReadOnlyObservableCollection<IWindowHandle> UserBlacklistedWindows => BlacklistedWindows;

    public void AddToUserBlacklist(IWindowHandle window)
    {
        // Removing the window from the main cache hides it right away. Later refreshes keep it out
        // because they filter on ignoredWindowsCache.
        ignoredWindowsCache.AddOrUpdate(window);
        allWindowsCache.Remove(window);
    }

    public void RemoveFromUserBlacklist(IWindowHandle window)
    {
        ignoredWindowsCache.Remove(window);
        // Refreshing here brings the window back into the lists now, instead of up to a second
        // later on the next timer tick.
        RefreshWindows();
    }

    public IWindowHandle ResolveByHandle(IntPtr handle)
    {
        // Windows known from the last refresh come from the cache; other handles, blacklisted ones
        // included, are resolved by the window provider.
        var cachedWindow = allWindowsCache.Lookup(handle);
        return cachedWindow.HasValue ? cachedWindow.Value : windowProvider.GetByWindowHandle(handle);
    }

    public IWindowHandle GetForegroundWindow()
    {
        var foregroundHandle = UnsafeNative.GetForegroundWindow();
        return ResolveByHandle(foregroundHandle);
    }

    public ReadOnlyObservableCollection<IWindowHandle> AllWindowList => allWindows;

    public ReadOnlyObservableCollection<IWindowHandle> WindowList => visibleWindows;

    public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => blacklistedWindows;

    public IObservableCache<IWindowHandle, IntPtr> IgnoredWindows => ignoredWindows;

    public void RefreshWindows()
    {
        Log.Debug(() => $"Refreshing");

        // Timer ticks and RemoveFromUserBlacklist both call this method, so the lock keeps two
        // diffs from reading and changing the cache at once.
        using var releaser = gate.Enter();

        Log.Debug(() => $"Refreshing window seeker");
        
        windowSeeker.Refresh();

        Log.Debug(() => $"Refreshing acquired window list");
                
        // Blacklisted handles are skipped here, so they never re-enter the main cache.
        var items = windowSeeker.Windows.Where(x => !ignoredWindowsCache.Lookup(x.Handle).HasValue).ToArray();
        var cachedItems = allWindowsCache.Items.ToArray();

        // Only the difference is applied, so windows that did not change stay in place in the
        // bound collections. Example: cache {A:"x"} and seeker {A:"y", B:"z"} give removed {A:"x"}
        // and added {A:"y", B:"z"}.
        var removedItems = cachedItems.Except(items, WindowEqualityComparer).ToArray();
        var addedItems = items.Except(cachedItems, WindowEqualityComparer).ToArray();

        if (removedItems.Any())
        {
            Log.Debug(() => $"Removed items: {removedItems.Length}");
            // Removal has to run before adding. The cache is keyed by handle, so if a retitled
            // window were removed after its update, it would vanish from the cache.
            allWindowsCache.Remove(removedItems);
        }

        if (addedItems.Any())
        {
            Log.Debug(()=> $"New items: {addedItems.Length}");
            allWindowsCache.AddOrUpdate(addedItems);
        }
        
        Log.Debug(()=> $"Refresh completed");
    }

    private static bool IsSameWindow(IWindowHandle x, IWindowHandle y)
    {
        // Null-safe: two null windows compare equal, and so do two null titles with equal handles.
        return x?.Handle == y?.Handle && string.Compare(x?.Title, y?.Title, StringComparison.Ordinal)== 0;
    }
}
