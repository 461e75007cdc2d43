/*
 * Routes share operations through registered providers. Register appends to one backing list, and
 * ToUri, Download and Update each walk that list in order. Per-provider exceptions are caught,
 * logged and skipped. The method throws InvalidStateException when no provider produced a result,
 * including when none are registered. Update validates content once before any provider is tried.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Shared.Sharing.Services;
using LorraLia.UI.Scaffolding;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Sharing.Services;

/// <summary>
/// Tries each registered provider in registration order; the first non-null result wins, and a
/// provider that throws is logged and skipped. A share id is the share's link.
/// </summary>
internal sealed class ShareProviderRegistry : IShareProviderRegistrator
{
    private static readonly IFluentLog Log = typeof(ShareProviderRegistry).PrepareLogger();

    private readonly ObservableCollection<IShareProvider> providers;
    /// <summary>
    /// Read-only wrapper over providers. Callers see later Register calls, but they cannot add or
    /// remove entries themselves.
    /// </summary>
    private readonly ReadOnlyObservableCollection<IShareProvider> providersReadOnly;
    private readonly string name = "ShareProviderCollection";

    public ShareProviderRegistry()
    {
        providers = new ObservableCollection<IShareProvider>();
        providersReadOnly = new ReadOnlyObservableCollection<IShareProvider>(providers);
    }

    public ReadOnlyObservableCollection<IShareProvider> Providers => providersReadOnly;

    public string Name => name;

    /// <summary>
    /// Duplicates are not checked, so registering the same provider twice makes it be tried twice.
    /// </summary>
    public void Register(IShareProvider shareProvider)
    {
        Log.Info($"Registering storage sharing provider: {shareProvider.Name}");
        Log.Debug($"Registering storage sharing provider: {shareProvider.Name}, previous providers: {providers.Select(x => x.Name).DumpToString()}");
        providers.Add(shareProvider);
    }

    public Uri ToUri(string shareId)
    {
        // The provider is never called here. With one or more providers, a valid absolute link
        // returns on the first pass. A string the Uri constructor rejects throws again for each
        // provider and logs once per provider before the final throw.
        foreach (var provider in Providers)
        {
            try
            {
                // The link is the id itself; a provider is still required, as for the other calls.
                var result = new Uri(shareId);
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to {nameof(ToUri)} using provider {provider}, sourceId: {shareId}", e);
            }
        }

        throw new InvalidStateException($"Cannot generate uri for {nameof(shareId)} - could not find suitable sharing providers");
    }

    public async Task<ShareInfo> Download(string shareId)
    {
        foreach (var provider in Providers)
        {
            try
            {
                // shareId is parsed for each provider, so an unparsable id fails every iteration.
                // A null download counts as a miss, and the next provider is tried.
                var content = await provider.DownloadProperties(new Uri(shareId)).ConfigureAwait(false);
                var result = content == null ? null : new ShareInfo { ShareId = shareId, Content = content };
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to {nameof(Download)} using provider {provider}, sourceId: {shareId}", e);
            }
        }
            
        throw new InvalidStateException($"Cannot {nameof(Download)} - could not find suitable sharing providers, shareId: " + shareId);
    }

    public async Task<Uri> Update(ShareInfo shareInfo)
    {
        // Runs outside the loop, so its ArgumentException reaches the caller directly and no
        // provider sees the content.
        shareInfo.Content.EnsureNotEmpty();
        foreach (var provider in Providers)
        {
            try
            {
                // The first non-null link returned ends the loop. A null result falls through to
                // the next provider.
                var result = await provider.UploadProperties(shareInfo.Content).ConfigureAwait(false);
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to {nameof(Update)} using provider {provider}, sourceId: {shareInfo.ShareId}", e);
            }
        }
            
        // Reached when every provider returned null or threw, or when the list is empty.
        throw new InvalidStateException($"{nameof(Update)} failed - could not find suitable sharing providers");
    }
}
