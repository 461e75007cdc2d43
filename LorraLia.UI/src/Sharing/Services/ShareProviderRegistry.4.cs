/*
 * Holds the share providers registered at runtime and exposes them through a read-only observable
 * view. Register appends to the private backing collection. The read-only wrapper observes that
 * same collection, so anyone bound to Providers sees each addition through collection-change
 * notifications.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LorraLia.Shared.Sharing.Services;
using JetBrains.Annotations;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.Services
{
    [UsedImplicitly]
    internal sealed class ShareProviderRegistry : ShareRegistryBase, IShareProviderRegistrator
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShareProviderRegistry));

        private readonly ObservableCollection<IShareProvider> providers = new ObservableCollection<IShareProvider>();
        private readonly ReadOnlyObservableCollection<IShareProvider> providersReadOnly;

        public ShareProviderRegistry()
        {
            // The wrapper is a live view over providers, not a copy, so later additions appear in
            // Providers without rebuilding it.
            providersReadOnly = new ReadOnlyObservableCollection<IShareProvider>(providers);
        }

        public ReadOnlyObservableCollection<IShareProvider> Providers => providersReadOnly;

        public void Register(IShareProvider shareProvider)
        {
            Log.Info($"Registering storage sharing provider: {shareProvider.Name}");
            Log.Debug($"Registering storage sharing provider: {shareProvider.Name}, previous providers: {providers.Select(x => x.Name).DumpToString()}");
            // Nothing checks for duplicates, so registering the same provider twice lists it
            // twice.
            providers.Add(shareProvider);
        }
    }
}
