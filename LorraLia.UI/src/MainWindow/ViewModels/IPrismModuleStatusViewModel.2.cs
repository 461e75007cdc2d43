/*
 * Declares a view model that exposes a visibility flag and a read-only collection of module
 * statuses.
 */
using System.Collections.ObjectModel;
using LorraLia.UI.MainWindow.Models;
using PoeShared.Scaffolding;

namespace LorraLia.UI.MainWindow.ViewModels
{
    internal interface IPrismModuleStatusViewModel : IDisposableReactiveObject
    {
        bool IsVisible { get; }

        ReadOnlyObservableCollection<PrismModuleStatus> Modules { get; }
    }
}
