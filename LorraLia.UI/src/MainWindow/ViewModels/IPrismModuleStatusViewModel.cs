/*
 * Exposes the status of each Prism module as a read-only observable collection, plus a flag for
 * whether the status view is visible.
 */
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Aggregation;
using LorraLia.Shared;
using PoeShared.Native;
using PoeShared.Scaffolding;
using LorraLia.UI.Core.Services;
using LorraLia.UI.MainWindow.Models;
using LorraLia.UI.Prism.Modularity;

namespace LorraLia.UI.MainWindow.ViewModels;

internal interface IPrismModuleStatusViewModel : IDisposableReactiveObject
{
    bool IsVisible { get; }

    ReadOnlyObservableCollection<PrismModuleStatus> Modules { get; }
}
