/*
 * Keeps share providers in an observable list that is exposed only through a read-only wrapper, so
 * consumers can watch it change while only Register adds to it. There is no duplicate check, so
 * registering the same provider twice lists it twice.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LorraLia.Shared.Sharing.Services;
using PoeShared.Scaffolding;
using PoeShared.Services;
using log4net;

namespace LorraLia.UI.Sharing.Services;

internal sealed class ShareProviderRegistry : ShareRegistryBase, IShareProviderRegistrator
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(ShareProviderRegistry));
    
    private readonly ObservableCollection<IShareProvider> providers = new ObservableCollection<IShareProvider>();
    private readonly ReadOnlyObservableCollection<IShareProvider> providersView;
    
    public ShareProviderRegistry()
    {
        // The wrapper views the same collection, so it reflects every later Register call.
        providersView = new ReadOnlyObservableCollection<IShareProvider>(providers);
    }

    public ReadOnlyObservableCollection<IShareProvider> Providers => providersView;
    
    public void Register(IShareProvider provider)
    {
        Log.Info($"Registering share provider {provider.Name}");
        // The dump lists the providers that existed before this one is added.
        Log.Debug($"Registering share provider {provider.Name}, all providers: {providers.Select(x => x.Name).DumpToString()}");
        providers.Add(provider);
    }
}
