/*
 * Main window view model: a read-only visibility flag and a read-only observable list of
 * PrismModuleStatus entries.
 */
using System.Collections.ObjectModel;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using LorraLia.UI.MainWindow.Models;

namespace LorraLia.UI.MainWindow.ViewModels
{
    internal interface IMainWindowViewModel : IDisposableReactiveObject
    {
        bool IsVisible { get; }
        
        ReadOnlyObservableCollection<PrismModuleStatus> Modules { get;  }
    };
}
