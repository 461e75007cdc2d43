/*
 * Exposes a share provider whose display name comes from a resource string lookup, keeping the
 * application state and config serializer given at construction.
 */
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared.Sharing.Services;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

// ReSharper disable once CheckNamespace
namespace LorraLia.Loader.Sharing.Services;

internal sealed partial class AuraShareProvider : IShareProvider
{
    private readonly IApplicationState applicationState;
    private readonly IConfigSerializer configSerializer;

    public AuraShareProvider(
        IApplicationState auraSharingService, IConfigSerializer configSerializer)
    {
        // The auraSharingService argument is stored as the application state.
        applicationState = auraSharingService;
        this.configSerializer = configSerializer;
    }

    /// <summary>
    /// Resolved once per instance, before the constructor body runs, and returned unchanged by
    /// Name.
    /// </summary>
    private readonly string name = ResourceStrings.Lookup(9835);

    public string Name => name;

    private static readonly IFluentLog Log = typeof(AuraShareProvider).PrepareLogger();
}
