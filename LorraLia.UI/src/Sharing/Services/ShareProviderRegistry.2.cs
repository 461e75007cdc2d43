/*
 * Combines several share providers into one by trying each registered provider in collection order
 * and taking the first usable answer. ToUri, Download and Update all follow the same pattern. An
 * exception from a provider is logged as a warning and the next provider is tried, and a null or
 * empty result also passes control on. When the list runs out, an InvalidStateException is thrown.
 * Providers live in a private observable list that is exposed only through a read-only wrapper, so
 * changes to that list reach observers of Providers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;
using LorraLia.UI.Scaffolding;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.Services;

internal sealed partial class ShareProviderRegistry : ShareProviderBase, IShareProvider, IShareProviderRegistrator
{
    private static readonly IFluentLog Log = typeof(ShareProviderRegistry).PrepareLogger();

    /// <summary>
    /// Mutable backing list; the read-only wrapper in the next field is a view over it rather than
    /// a copy, so adding or removing items here is reflected in Providers.
    /// </summary>
    private readonly ObservableCollection<IShareProvider> providersInternal;
    private readonly ReadOnlyObservableCollection<IShareProvider> providers;
    private readonly string name = "Direct";
    
    public ShareProviderRegistry()
    {
        providersInternal = new ObservableCollection<IShareProvider>();
        providers = new ReadOnlyObservableCollection<IShareProvider>(providersInternal);
    }

    public ReadOnlyObservableCollection<IShareProvider> Providers => providers;

    public string Name => name;

    public Uri ToUri(string relativeUri)
    {
        // Order matters: an earlier provider that returns a non-null Uri hides every later one,
        // even if a later provider could also build the link.
        foreach (var provider in Providers)
        {
            try
            {
                var result = provider.ToUri(relativeUri);
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Provider {provider} was not able to create deep link from relative uri {relativeUri}", ex);
            }
        }

        throw new InvalidStateException("No suitable provider found for a deep link");
    }

    public async Task<IAuraProperties[]> Download(string shareId)
    {
        foreach (var provider in Providers)
        {
            try
            {
                // A null result becomes an empty array, so a provider that returns null and one
                // that returns no items are treated the same and skipped.
                var result = (await provider.Download(shareId)).EmptyIfNull().ToArray();
                if (result.Any())
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Provider {provider} was not able to download share with id {shareId}", ex);
            }
        }

        throw new InvalidStateException($"No suitable provider found while downloading share {shareId}");
    }

    public async Task<Uri> Update(string shareId, params IAuraProperties[] data)
    {
        // Validation runs once before any provider is tried and sits outside the try block, so
        // whatever it raises is not caught by the per-provider handler below.
        AuraIdValidationExtensions.ValidateAuraIds(data);
        
        foreach (var provider in Providers)
        {
            try
            {
                var uri = await provider.Update(shareId, data);
                if (uri != null)
                {
                    return uri;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Provider {provider} failed to update share with id {shareId}", ex);
            }
        }

        throw new InvalidStateException("No suitable provider found to update the share");
    }
}
