using System;
using System.Threading.Tasks;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Sharing.Services;

internal sealed class ShareProvider : IShareProvider
{
    private static readonly IFluentLog Log = typeof(ShareProvider).PrepareLogger();
    
    private readonly ILoaderConnection api;
    private readonly IConfigSerializer configSerializer;
    private readonly string name = "LorraLia.Net";

    public ShareProvider(
        ILoaderConnection api,
        IConfigSerializer configSerializer)
    {
        this.api = api;
        this.configSerializer = configSerializer;
    }

    public string Name => name;

    public async Task<ShareInfo> Create(string shareId)
    {
        Log.Info(() => $"Resolving app by request {shareId}");
        var app = await api.GetApplication(shareId);
        
        Log.Info(() => $"Resolved app: {app.Dump()}");
        // The deserialized result is discarded. This checks that the content parses as an aura
        // array, so a malformed pack throws before any ShareInfo is returned.
        await Task.Run(() => configSerializer.Deserialize<IAuraProperties[]>(app.Content));
        return new ShareInfo
        {
            Description = new Description()
            {
                Text = $"{app}"
            },
            ProviderName = Name,
            ShareId = shareId,
            Title = app.Title,
        };
    }

    /// <summary>
    /// The returned link depends only on the share id. The application lookup only feeds the log.
    /// </summary>
    public async Task<Uri> GetSharePage(ShareInfo info)
    {
        Log.Info(() => $"Resolving share page, info: {info}");
        var shareId = info.ShareId;
        var app = await api.GetApplication(shareId);
        Log.Info(() => $"Share info resolved: {app.Dump()}");
        return api.GetApplicationPage(shareId);
    }
}
