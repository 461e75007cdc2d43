/*
 * Read-only, observable list of the available share providers.
 */
using System.Collections.ObjectModel;
using LorraLia.Shared.Sharing.Services;

namespace LorraLia.UI.Sharing.Services;

internal interface IShareProviderRepository
{
    ReadOnlyObservableCollection<IShareProvider> Providers { get; }
}
