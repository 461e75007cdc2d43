/*
 * Holds the items shown in the main window's status bar and title bar, each exposed to the UI as a
 * read-only observable collection. Callers add an item and get back a disposable. Disposing that
 * handle removes the same item from the list it was added to. Each add and remove is logged along
 * with the list contents.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using DynamicData;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Models
{
    internal sealed class MainWindowBlocksRepository : DisposableReactiveObject, IMainWindowBlocksRepository, LorraLia.Shared.Services.IMainWindowBlocksRepository
    {
        private readonly ISourceList<object> statusBarItemsSource;
        private readonly ISourceList<object> titleBarItemsSource;

        private readonly ReadOnlyObservableCollection<object> statusBarItems;
        private readonly ReadOnlyObservableCollection<object> titleBarItems;

        private static readonly PoeShared.Logging.IFluentLog Log = typeof(MainWindowBlocksRepository).PrepareLogger();

        public ReadOnlyObservableCollection<object> StatusBarItems => statusBarItems;

        /// <summary>
        /// Null items are rejected. The debug line prints the list as it was before the item is
        /// added.
        /// </summary>
        public IDisposable AddStatusBarItem(object item)
        {
            PoeShared.Guard.ArgumentNotNull(item, nameof(item));

            Log.Debug($"Adding item to the status bar: {item}, list: {StatusBarItems.DumpToString()}");

            statusBarItemsSource.Add(item);
            // The closure captures the item, so disposing the handle removes exactly that object
            // by value. Disposing the handle is the only way this class offers to take an item
            // out.
            return Disposable.Create(() =>
            {
                Log.Debug($"Removing item from the status bar: {item}, list: {StatusBarItems.DumpToString()}");
                statusBarItemsSource.Remove(item);
            });
        }

        public ReadOnlyObservableCollection<object> TitleBarItems => titleBarItems;

        public IDisposable AddTitleBarItem(object item)
        {
            PoeShared.Guard.ArgumentNotNull(item, nameof(item));

            Log.Debug($"Adding item to the title bar: {item}, list: {TitleBarItems.DumpToString()}");

            titleBarItemsSource.Add(item);
            return Disposable.Create(() =>
            {
                Log.Debug($"Removing item from the title bar: {item}, list: {TitleBarItems.DumpToString()}");
                titleBarItemsSource.Remove(item);
            });
        }
    }
}
