/*
 * Maintains an observable list of windows reported by a window seeker, leaving out any whose
 * handle is on a blacklist. RefreshWindows rescans and applies only the difference to the stored
 * list, so unchanged windows keep their existing instances. The blacklist is keyed by window
 * handle and is checked by RefreshWindows on each scan.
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
    internal sealed class OnTopReplicaWindowListProvider : DisposableReactiveObject, IWindowListProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OnTopReplicaWindowListProvider));

        /// <summary>
        /// Sorts by title, then by title length, with a null title counting as zero length.
        /// </summary>
        private static readonly IComparer<IWindowHandle> DefaultItemsOrder = new SortExpressionComparer<IWindowHandle>()
            .ThenByAscending(x => x.Title)
            .ThenByAscending(x => x.Title?.Length ?? 0);

        private readonly SourceList<IWindowHandle> windows;
        private readonly SourceCache<IWindowHandle, IntPtr> blacklistedWindows;
        private readonly IWindowSeeker viewSeeker;

        private readonly ReadOnlyObservableCollection<IWindowHandle> windowList;
        private readonly ReadOnlyObservableCollection<IWindowHandle> blacklistedWindowList;

        /// <summary>
        /// Equality rests on Handle alone; titles are not compared, so a retitled window that kept
        /// its handle counts as the same item.
        /// </summary>
        private static readonly IEqualityComparer<IWindowHandle> WindowHandleComparerByTitleAndHandle = new LambdaComparer<IWindowHandle>(
            (left, right) =>
            {
                if (ReferenceEquals(left, right))
                {
                    return true;
                }

                if (left == null || right == null)
                {
                    return false;
                }

                return left.Handle == right.Handle;
            });

        public IWindowHandle ResolveByHandle(IntPtr handle)
        {
            // Searches the current list only, returning null when no listed window has that
            // handle, which includes windows filtered out as blacklisted.
            return windows.Items.FirstOrDefault(x => x.Handle == handle);
        }
        
        public ReadOnlyObservableCollection<IWindowHandle> WindowList => windowList;

        public ReadOnlyObservableCollection<IWindowHandle> BlacklistedWindows => blacklistedWindowList;

        public void AddToBlacklist(IWindowHandle window)
        {
            Log.Debug($"Marking window as blacklisted: {window}");
            // AddOrUpdate keys by handle, so blacklisting the same window twice keeps a single
            // entry.
            blacklistedWindows.AddOrUpdate(window);
        }

        public void RemoveFromBlacklist(IWindowHandle window)
        {
            Log.Debug($"Marking window as not blacklisted anymore: {window}");
            blacklistedWindows.Remove(window);
        }
       
        private void RefreshWindows()
        {
            using (var timer = new BenchmarkTimer("Refreshing windows", Log))
            {
                viewSeeker.Refresh();
                timer.Step("Scan");
                
                var validItems = viewSeeker.Windows
                    .Where(x => blacklistedWindows.Lookup(x.Handle).HasValue == false)
                    .ToArray();

                var oldItems = windows.Items.ToArray();

                // Example: stored {A, B} and a scan of {B, C} give add {C} and remove {A}, while B
                // stays untouched.
                var itemsToAdd = validItems.Except(oldItems, WindowHandleComparerByTitleAndHandle).ToArray();
                var itemsToRemove = oldItems.Except(validItems, WindowHandleComparerByTitleAndHandle).ToArray();

                // The list receives one bulk removal and then one bulk addition per refresh.
                windows.RemoveMany(itemsToRemove);
                windows.AddRange(itemsToAdd);
                timer.Step("Update");
            }
        }
    }
}
