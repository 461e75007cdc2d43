/*
 * Implements IConfigProviderStrategy by holding a clock, a config serializer, a backup strategy
 * and a use-default-on-failure strategy, all supplied through the constructor. Its save hook,
 * HandleConfigSave, has an empty body, so nothing is done here when a config file is saved.
 */
using System.IO;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed class ResilientConfigProvider : IConfigProviderStrategy
{
    private static readonly IFluentLog Log = typeof(ResilientConfigProvider).PrepareLogger();

    private readonly IClock clock;
    private readonly IConfigSerializer configSerializer;
    private readonly ConfigProviderBackupStrategy configProviderBackupStrategy;
    private readonly UseDefaultIfFailureConfigProviderStrategy failureHandling;

    public ResilientConfigProvider(IClock clock, IConfigSerializer configSerializer, ConfigProviderBackupStrategy configProviderBackupStrategy,
        UseDefaultIfFailureConfigProviderStrategy failureHandling1)
    {
        this.clock = clock;
        this.configSerializer = configSerializer;
        this.configProviderBackupStrategy = configProviderBackupStrategy;
        // The parameter failureHandling1 is stored under the name failureHandling.
        failureHandling = failureHandling1;
    }

    public void HandleConfigSave(FileInfo targetFile)
    {
    }
}
