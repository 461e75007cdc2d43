/*
 * Holds the items shown in the main window's status bar and title bar. Adding an item returns an
 * IDisposable, and disposing it removes that same item again, so each caller controls how long its
 * own item stays. Both bars work the same way, each with its own source list and read-only
 * collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Windows.Threading;
using DynamicData;
using log4net;
using PoeShared;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Services
{
    internal sealed class MainWindowBlocksRepository : DisposableReactiveObject, IMainWindowBlocksRepository, LorraLia.Shared.Services.IMainWindowBlocksRepository
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindowBlocksRepository));

        private readonly ISourceList<object> statusBarItemsSource;
        private readonly ISourceList<object> titleBarItemsSource;
        private readonly ReadOnlyObservableCollection<object> statusBarItems;
        private readonly ReadOnlyObservableCollection<object> titleBarItems;

        public ReadOnlyObservableCollection<object> StatusBarItems => statusBarItems;

        public ReadOnlyObservableCollection<object> TitleBarItems => titleBarItems;

        /// <summary>
        /// The guard rejects a null item before anything is logged or added. The log line lists the
        /// current items as they were before the addition.
        /// </summary>
        public IDisposable AddStatusBarItem(object item)
        {
            Guard.ArgumentNotNull(item, nameof(item));
            Log.Debug($"[UI.STATUSBAR] Adding item: {item}, items: {StatusBarItems.DumpToString()}");
            statusBarItemsSource.Add(item);
            // The handle captures item, so disposing it removes exactly the object that was passed
            // in. Its debug line shows the items as they were before the removal.
            return Disposable.Create(() =>
            {
                Log.Debug($"[UI.STATUSBAR] Removing item: {item}, items: {StatusBarItems.DumpToString()}");
                statusBarItemsSource.Remove(item);
            });
        }
        
        public IDisposable AddTitleBarItem(object item)
        {
            Guard.ArgumentNotNull(item, nameof(item));
            Log.Debug($"[UI.TITLEBAR] Adding item: {item}, items: {TitleBarItems.DumpToString()}");
            titleBarItemsSource.Add(item);
            return Disposable.Create(() =>
            {
                Log.Debug($"[UI.TITLEBAR] Removing item: {item}, items: {TitleBarItems.DumpToString()}");
                titleBarItemsSource.Remove(item);
            });
        }
    }
}
