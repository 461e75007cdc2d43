/*
 * Declares a service that exposes the available share providers as a read-only observable
 * collection.
 */
using System.Collections.ObjectModel;
using DynamicData;
using LorraLia.Shared.Sharing.Services;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.Services
{
    internal interface IShareProvidersService
    {
        ReadOnlyObservableCollection<IShareProvider> Providers { get; }
    }
}
