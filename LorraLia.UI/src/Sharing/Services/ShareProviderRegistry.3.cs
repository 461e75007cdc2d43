/*
 * Routes share operations to a list of providers, trying each in turn and returning the first
 * usable answer. ToUri, Download and Update follow the same pattern: a provider that throws is
 * logged and skipped, and if none gives a result an InvalidStateException is raised. Providers are
 * held in a private ObservableCollection and exposed through a read-only wrapper, which reflects
 * any change made to the inner collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;
using LorraLia.UI.Scaffolding;
using log4net;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.Services
{
    internal sealed class ShareProviderRegistry : ShareProviderBase, IShareProvider, IShareProviderRegistrator
    {
        private static readonly IFluentLog Log = typeof(ShareProviderRegistry).PrepareLogger();
        /// <summary>
        /// The mutable list behind Providers; its order sets the order in which providers are
        /// asked.
        /// </summary>
        private readonly ObservableCollection<IShareProvider> providerCollection;
        private readonly ReadOnlyObservableCollection<IShareProvider> providers;
        private readonly string name = "Eyelive";

        public ShareProviderRegistry()
        {
            providerCollection = new ObservableCollection<IShareProvider>();
            providers = new ReadOnlyObservableCollection<IShareProvider>(providerCollection);
        }

        public ReadOnlyObservableCollection<IShareProvider> Providers => providers;
        
        public string Name => name;
        
        public Uri ToUri(string shareId)
        {
            // A null Uri means the provider declines the id, so the loop moves on rather than
            // returning null.
            foreach (var provider in Providers)
            {
                try
                {
                    var result = provider.ToUri(shareId);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to use provider {provider}, shareId: {shareId}", ex);
                }
            }
            
            // Reached when the list is empty or every provider returned null or threw.
            throw new InvalidStateException("No suitable providers found");
        }

        public async Task<IAuraProperties[]> Download(string shareId)
        {
            foreach (var provider in Providers)
            {
                try
                {
                    // A null result becomes an empty array, so "no data" and "null" are handled
                    // alike and both pass control to the next provider.
                    var properties = (await provider.Download(shareId)).EmptyIfNull().ToArray();
                    if (properties.Any())
                    {
                        return properties;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to use provider {provider}, shareId: {shareId}", ex);
                }
            }

            // An empty array from every provider counts as an unrecognized link, the same as all
            // of them failing.
            throw new InvalidStateException($"Link is not recognized by any provider: {shareId}");
        }

        public async Task<Uri> Update(string shareId, IAuraProperties[] data)
        {
            // This runs outside any try block, so marked auras throw to the caller before any
            // provider is called.
            AuraPropertyExtensions.ThrowIfContainsMarkedAuras(data);
            
            foreach (var provider in Providers)
            {
                try
                {
                    var result = await provider.Update(shareId, data);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to use provider {provider}, shareId: {shareId}", ex);
                }
            }
            
            throw new InvalidStateException("Link update rejected by providers");
        }
    }
}
