/*
 * Keeps the share providers registered so far and lets readers watch them through a read-only live
 * view of the same list. Register logs the provider and then appends it, so readers of Providers
 * see the new entry and get a change notification.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LorraLia.Shared.Sharing.Services;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.Services
{
    internal sealed class ShareProviderRegistry : IShareProviderRegistry, IShareProviderRegistrator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShareProviderRegistry));
        
        private readonly ObservableCollection<IShareProvider> items = new();
        private readonly ReadOnlyObservableCollection<IShareProvider> publicItems;

        public ShareProviderRegistry()
        {
            // The wrapper reads straight from items, so every Add done in Register shows up in
            // Providers without copying, while holders of Providers cannot add or remove entries.
            publicItems = new ReadOnlyObservableCollection<IShareProvider>(items);
        }

        public ReadOnlyObservableCollection<IShareProvider> Providers => publicItems;
        
        public void Register(IShareProvider provider)
        {
            Log.Info($"Registering provider {provider.Name}");
            // The names are listed before the Add below, so the new provider is not yet part of
            // this dump.
            Log.Debug($"Registering provider {provider.Name}, current registry state: {items.Select(x => x.Name).DumpToString()}");
            // Duplicates are not checked, so registering the same provider twice lists it twice.
            items.Add(provider);
        }
    }
}
