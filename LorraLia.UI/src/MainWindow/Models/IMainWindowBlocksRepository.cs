/*
 * Three read-only observable collections of untyped items for the main window's status bar, title
 * bar and tree header.
 */
using System.Collections.ObjectModel;

namespace LorraLia.UI.MainWindow.Models
{
    public interface IMainWindowBlocksRepository
    {
        ReadOnlyObservableCollection<object> StatusBarItems { get; }

        ReadOnlyObservableCollection<object> TitleBarItems { get; }

        ReadOnlyObservableCollection<object> TreeHeaderItems { get; }
    }
}
