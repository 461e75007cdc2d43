using System.Collections.ObjectModel;
using DynamicData;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.Models;

/// <summary>
/// Holds the extra items shown in the status bar, the title bar and the tree header as read-only
/// collections, each backed by its own source list.
/// </summary>
internal sealed class MainWindowBlocksRepository : DisposableReactiveObject,
    IMainWindowBlocksRepository,
    IMainWindowBlocksRegistrator
{
    private static readonly IFluentLog Log = typeof(MainWindowBlocksRepository).PrepareLogger();
    
    private readonly ISourceList<object> statusBarControls;
    private readonly ISourceList<object> titleBarItems;
    private readonly ISourceList<object> treeHeaderItems;
    
    private readonly ReadOnlyObservableCollection<object> statusBarItems;
    private readonly ReadOnlyObservableCollection<object> titleBarItemsDto;
    private readonly ReadOnlyObservableCollection<object> treeHeaderItemsDto;

    public ReadOnlyObservableCollection<object> StatusBarItems => statusBarItems;

    public ReadOnlyObservableCollection<object> TitleBarItems => titleBarItemsDto;

    public ReadOnlyObservableCollection<object> TreeHeaderItems => treeHeaderItemsDto;
}
