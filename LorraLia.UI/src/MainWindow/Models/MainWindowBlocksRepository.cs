/*
 * Keeps three lists of items that modules place in the main window's status bar, title bar and
 * tree header, and exposes each one as a read-only collection for the window to bind to. Adds and
 * removes change the source list at once on the caller's thread. Each change reaches the bound
 * collection only after it passes through the UI scheduler, so the bound collection can lag behind
 * the source list. Each add method returns a handle, and disposing that handle removes the same
 * item again.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Models;

internal sealed class MainWindowBlocksRepository : DisposableReactiveObject,
    IMainWindowBlocksRepository,
    IMainWindowBlocksRegistrator
{
    private static readonly IFluentLog Log = typeof(MainWindowBlocksRepository).PrepareLogger();
    
    /// <summary>
    /// The writable side of each pair; changes made here flow one way into the matching bound
    /// collection declared below.
    /// </summary>
    private readonly ISourceList<object> statusBarControls;
    private readonly ISourceList<object> titleBarItems;
    private readonly ISourceList<object> treeHeaderItems;
    
    /// <summary>
    /// Filled by the constructor's Bind calls and changed only on the UI scheduler, so a read from
    /// another thread may not yet show a recent add or remove.
    /// </summary>
    private readonly ReadOnlyObservableCollection<object> statusBarItems;
    private readonly ReadOnlyObservableCollection<object> titleBarItemsDto;
    private readonly ReadOnlyObservableCollection<object> treeHeaderItemsDto;

    public ReadOnlyObservableCollection<object> StatusBarItems => statusBarItems;

    public ReadOnlyObservableCollection<object> TitleBarItems => titleBarItemsDto;

    public ReadOnlyObservableCollection<object> TreeHeaderItems => treeHeaderItemsDto;

    /// <summary>
    /// Modules add their items from the thread they initialize on (the plugin modules on the
    /// background scheduler); the window's lists change on the UI scheduler.
    /// </summary>
    public MainWindowBlocksRepository([Unity.Dependency("UiScheduler")] System.Reactive.Concurrency.IScheduler uiScheduler)
    {
        statusBarControls = new SourceList<object>().AddTo(Anchors);
        titleBarItems = new SourceList<object>().AddTo(Anchors);
        treeHeaderItems = new SourceList<object>().AddTo(Anchors);
        // Bind fills the out field and keeps it in step with the source list. The empty Subscribe
        // is what starts the pipeline, and without it the bound collection would stay empty.
        // AddTo(Anchors) ends the pipeline when the repository is disposed.
        statusBarControls.Connect().ObserveOn(uiScheduler).Bind(out statusBarItems).Subscribe().AddTo(Anchors);
        titleBarItems.Connect().ObserveOn(uiScheduler).Bind(out titleBarItemsDto).Subscribe().AddTo(Anchors);
        treeHeaderItems.Connect().ObserveOn(uiScheduler).Bind(out treeHeaderItemsDto).Subscribe().AddTo(Anchors);
    }

    public IDisposable AddStatusBarItem(object item)
    {
        PoeShared.Guard.ArgumentNotNull(item, nameof(item));

        // The logged list is the bound collection, so it may not yet include items added moments
        // earlier from another thread.
        Log.Debug($"Adding item to the status bar: {item}, list: {StatusBarItems.DumpToString()}");

        // No duplicate check: adding the same instance twice puts it in the list twice.
        statusBarControls.Add(item);
        return Disposable.Create(() =>
        {
            Log.Debug($"Removing item from the status bar: {item}, list: {StatusBarItems.DumpToString()}");
            // Removes one matching occurrence, so each handle from a duplicate add takes away one
            // copy. Disposable.Create runs this only once, even if the handle is disposed again.
            statusBarControls.Remove(item);
        });
    }

    public IDisposable AddTitleBarItem(object item)
    {
        PoeShared.Guard.ArgumentNotNull(item, nameof(item));

        Log.Debug($"Adding item to the title bar: {item}, list: {TitleBarItems.DumpToString()}");

        // Same add-and-handle pattern as AddStatusBarItem, applied to the title bar list.
        titleBarItems.Add(item);
        return Disposable.Create(() =>
        {
            Log.Debug($"Removing item from the title bar: {item}, list: {TitleBarItems.DumpToString()}");
            titleBarItems.Remove(item);
        });
    }
}
