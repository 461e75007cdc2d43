/*
 * Implements the config provider strategy contract and holds four collaborators: a clock, a config
 * serializer, a backup strategy and a fall-back-to-default strategy. The constructor receives them
 * and stores them in readonly fields.
 */
using System.IO;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed class ConfigProviderStrategy : IConfigProviderStrategy
{
    /// <summary>
    /// Static readonly, so one logger is created for the type and shared by every instance.
    /// </summary>
    private static readonly IFluentLog Log = typeof(ConfigProviderStrategy).PrepareLogger();

    private readonly IClock clock;
    private readonly IConfigSerializer configSerializer;
    private readonly ConfigProviderBackupStrategy backupStrategy;
    private readonly UseDefaultIfFailureConfigProviderStrategy defaultIfFailureStrategy;

    /// <summary>
    /// Arguments are stored as given without null checks, so the caller must supply each one.
    /// </summary>
    public ConfigProviderStrategy(IClock clock, IConfigSerializer configSerializer, ConfigProviderBackupStrategy backupStrategy, UseDefaultIfFailureConfigProviderStrategy defaultIfFailureStrategy)
    {
        this.clock = clock;
        this.configSerializer = configSerializer;
        this.backupStrategy = backupStrategy;
        this.defaultIfFailureStrategy = defaultIfFailureStrategy;
    }

    public void HandleConfigSave(FileInfo config)
    {
    }
}
