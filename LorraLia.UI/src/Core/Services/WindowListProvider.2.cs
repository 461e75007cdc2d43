/*
 * Keeps a list of window handles reported by a window seeker, leaving out any handle in a
 * blacklist keyed by native handle. Both the list and the blacklist are exposed as read-only
 * observable collections. A refresh re-queries the seeker, filters out blacklisted handles and
 * applies only the difference to the source list, so unchanged entries stay in place and observers
 * see only additions and removals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.OnTopReplica;
using LorraLia.OnTopReplica.WindowSeekers;
using LorraLia.Shared.Services;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services
{
    internal sealed class WindowListProvider : DisposableReactiveObject, IWindowListProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WindowListProvider));

        private readonly SourceList<IWindowHandle> windowList;
        private readonly SourceCache<IWindowHandle, IntPtr> blacklisted;
        private readonly IWindowSeeker windowSeeker;
        
        private readonly ReadOnlyObservableCollection<IWindowHandle> windowListReadonly;
        private readonly ReadOnlyObservableCollection<IWindowHandle> blacklistedReadonly;

        /// <summary>
        /// Equality uses only the native handle, so a window whose title changes keeps its existing
        /// entry across refreshes.
        /// </summary>
        private static readonly IEqualityComparer<IWindowHandle> WindowHandleEqualityComparer = new LambdaComparer<IWindowHandle>((a, b) => a.Handle == b.Handle);

        private static readonly IComparer<IWindowHandle> WindowSortComparer = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.Title?.Length ?? 0);

        public IWindowHandle ResolveByHandle(IntPtr handle)
        {
            // Searches only the current, non-blacklisted list and returns null when the handle is
            // absent.
            return windowList.Items.FirstOrDefault(x => x.Handle == handle);
        }
         
        public ReadOnlyObservableCollection<IWindowHandle> WindowList => windowListReadonly;
        public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => blacklistedReadonly;

        public void AddToBlacklist(IWindowHandle windowHandle)
        {
            Log.Debug($"Adding window {windowHandle} to blacklist");
            // The cache is keyed by handle, so blacklisting the same window twice replaces the
            // entry. The window leaves WindowList on the next refresh.
            blacklisted.AddOrUpdate(windowHandle);
        }

        public void RemoveFromBlacklist(IWindowHandle windowHandle)
        {
            Log.Debug($"Remove window {windowHandle} from blacklist");
            // The window returns to WindowList on the next refresh if the seeker still reports it.
            blacklisted.Remove(windowHandle);
        }

        private void DoRefreshWindowList()
        {
            using var benchmark = new BenchmarkTimer("Window list refresh", Log);

            windowSeeker.Refresh();
            benchmark.Step("Raw window handles query");
            var list = windowSeeker.Windows.Where(x => !blacklisted.Lookup(x.Handle).HasValue).ToArray();

            var existes = windowList.Items.ToArray();
            // A diff by handle: if the list holds {A, B} and the seeker reports {B, C}, then A is
            // removed, C is added and B is left untouched.
            var deletedItems = existes.Except(list, WindowHandleEqualityComparer).ToArray();
            var newItems = list.Except(existes, WindowHandleEqualityComparer).ToArray();
            
            windowList.RemoveMany(deletedItems);
            windowList.AddRange(newItems);
            benchmark.Step("Processing window handle changes");
        }
    }
}
