/*
 * Keeps an observable list of the windows reported by a window seeker, excluding a blacklist keyed
 * by window handle. Update refreshes the seeker, drops blacklisted handles and compares the result
 * with the current list by handle. Only windows that appeared or disappeared are added or removed.
 * Handle lookups search only the current list, so a window missing from it, including a
 * blacklisted one, resolves to null. Read-only collections expose both the list and the blacklist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.WindowSeekers;
using Unity;

namespace LorraLia.UI.Core.Services
{
    internal sealed class WindowListService : DisposableReactiveObject, IWindowListProvider
    {
        private static readonly IFluentLog Log = typeof(WindowListService).PrepareLogger();
        
        /// <summary>
        /// Equality uses only the handle, so a window whose title changed still counts as the same
        /// window and is not removed and re-added.
        /// </summary>
        private static readonly IEqualityComparer<IWindowHandle> WindowComparer = new LambdaComparer<IWindowHandle>((x, y) => x.Handle == y.Handle);
        private static readonly IComparer<IWindowHandle> WindowSorter = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.Title?.Length ?? 0);
        
        private readonly SourceList<IWindowHandle> windowList = new SourceList<IWindowHandle>();
        /// <summary>
        /// Keyed by handle: adding a window whose handle is already present replaces that entry and
        /// creates no duplicate.
        /// </summary>
        private readonly SourceCache<IWindowHandle, IntPtr> windowBlacklist = new SourceCache<IWindowHandle, IntPtr>(w => w.Handle);
        private readonly IWindowSeeker windowSeeker;

        private readonly ReadOnlyObservableCollection<IWindowHandle> windowListReadonly;
        private readonly ReadOnlyObservableCollection<IWindowHandle> windowBlacklistReadonly;

        public IWindowHandle ResolveByHandle(IntPtr handle)
        {
            // FirstOrDefault returns null when the handle is not in the current list.
            return windowList.Items.FirstOrDefault(x => x.Handle == handle);
        }
        
        public IWindowHandle GetForegroundWindow()
        {
            var windowHandle = UnsafeNative.GetForegroundWindow();
            // The native foreground handle is resolved against the list, so a blacklisted window,
            // or one not yet picked up by Update, gives null.
            return ResolveByHandle(windowHandle);
        }
        
        public ReadOnlyObservableCollection<IWindowHandle> WindowList => windowListReadonly;
        
        public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => windowBlacklistReadonly;

        public void AddToBlacklist(IWindowHandle window)
        {
            Log.Debug($"Adding window {window} to blacklist");
            // A newly blacklisted window stays in WindowList until the next Update drops it.
            windowBlacklist.AddOrUpdate(window);
        }

        public void RemoveFromBlacklist(IWindowHandle window)
        {
            Log.Debug($"Removing window {window} from blacklist");
            // SourceCache removes the entry by its handle key.
            windowBlacklist.Remove(window);
        }

        private void Update()
        {
            using var timer = new BenchmarkTimer("Updating list of windows", Log);
            windowSeeker.Refresh();
            timer.Step("Getting windows");

            // Any window whose handle has a blacklist entry is filtered out here.
            var newWindows = windowSeeker.Windows
                .Where(x => windowBlacklist.Lookup(x.Handle).HasValue == false)
                .ToArray();
            // Despite its name, this variable holds a snapshot of the current window list, not the
            // blacklist.
            var blacklist = windowList.Items.ToArray();
            // Example: with the list at {A,B} and the seeker reporting {B,C}, C is added, A is
            // removed, and B is left untouched.
            var windowsToAdd = newWindows.Except(blacklist, WindowComparer).ToArray();
            var windowsToRemove = blacklist.Except(newWindows, WindowComparer).ToArray();
                
            windowList.RemoveMany(windowsToRemove);
            windowList.AddRange(windowsToAdd);
            
            timer.Step("Diffing results");
        }
    }
}
