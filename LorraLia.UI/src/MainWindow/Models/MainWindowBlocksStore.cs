/*
 * Keeps three lists of UI blocks for the main window's status bar, title bar and tree header,
 * which other code adds to through the registrator methods. Each register call appends the block
 * to its source list at once and ties its removal to the store's Anchors. Blocks therefore stay
 * listed until the store itself is disposed, and no handle is returned for earlier removal.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Windows.Models;

namespace LorraLia.UI.MainWindow.Models;

internal sealed class MainWindowBlocksStore : DisposableReactiveObject, IMainWindowBlocksRepository, LorraLia.Shared.Services.IMainWindowBlocksRegistrator {
    private static readonly IFluentLog Log = typeof(MainWindowBlocksStore).PrepareLogger();
    private readonly ISourceList<object> statusBarSource = new SourceList<object>();
    private readonly ISourceList<object> titleBarSource = new SourceList<object>();
    private readonly ISourceList<object> treeHeaderSource = new SourceList<object>();
    private readonly ReadOnlyObservableCollection<object> statusBarItems;
    private readonly ReadOnlyObservableCollection<object> titleBarItems;
    private readonly ReadOnlyObservableCollection<object> treeHeaderItems;

    public ReadOnlyObservableCollection<object> StatusBarItems => statusBarItems;

    public ReadOnlyObservableCollection<object> TitleBarItems => titleBarItems;

    public ReadOnlyObservableCollection<object> TreeHeaderItems => treeHeaderItems;

    /// <summary>
    /// Registering the same block twice adds two entries, and each registration's own removal
    /// deletes one occurrence on disposal.
    /// </summary>
    public void RegisterForStatusBar(object block) {
        statusBarSource.Add(block);
        // The removal runs only when Anchors is disposed with the store, not when the caller is
        // done with the block.
        Disposable.Create(delegate {
            Log.Debug(() => "Removing from Status block, " + block);
            SourceListEditConvenienceEx.Remove<object>(statusBarSource, block);
        }).AddTo(Anchors);
    }

    public void RegisterForTitleBar(object block) {
        titleBarSource.Add(block);
        Disposable.Create(delegate {
            Log.Debug(() => "Removing from Title bar block, " + block);
            SourceListEditConvenienceEx.Remove<object>(titleBarSource, block);
        }).AddTo(Anchors);
    }

    public void RegisterForTreeHeader(object block) {
        treeHeaderSource.Add(block);
        Disposable.Create(delegate {
            Log.Debug(() => "Removing from Tree header block, " + block);
            SourceListEditConvenienceEx.Remove<object>(treeHeaderSource, block);
        }).AddTo(Anchors);
    }
}
