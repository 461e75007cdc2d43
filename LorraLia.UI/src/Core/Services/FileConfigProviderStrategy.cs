/*
 * Implements IConfigProviderStrategy by taking a clock, a config serializer, a backup strategy and
 * a use-default-on-failure strategy through its constructor and keeping each in a read-only field.
 */
using System.IO;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using System.Diagnostics.CodeAnalysis;
using LorraLia.UI.Core.Services;
using log4net;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Squirrel;
// ReSharper disable once CheckNamespace
namespace LorraLia.UI.Core.Services
{
    internal sealed class FileConfigProviderStrategy : IConfigProviderStrategy
    {
        /// <summary>
        /// One logger, prepared from this type, is shared by every instance and created once when
        /// the class is first initialised.
        /// </summary>
        private static readonly IFluentLog Log = typeof(FileConfigProviderStrategy).PrepareLogger();

        private readonly IClock clock;
        private readonly IConfigSerializer configSerializer;
        private readonly ConfigProviderBackupStrategy configProviderBackupStrategy;
        private readonly UseDefaultIfFailureConfigProviderStrategy useDefaultIfFailure;

        /// <summary>
        /// Each dependency is stored exactly as passed in, with no null checks, so a null argument
        /// is kept silently rather than rejected here.
        /// </summary>
        public FileConfigProviderStrategy(IClock clock, IConfigSerializer configSerializer, ConfigProviderBackupStrategy configProviderBackupStrategy, UseDefaultIfFailureConfigProviderStrategy useDefaultIfFailure)
        {
            this.clock = clock;
            this.configSerializer = configSerializer;
            this.configProviderBackupStrategy = configProviderBackupStrategy;
            this.useDefaultIfFailure = useDefaultIfFailure;
        }

        public void HandleConfigSave(FileInfo configFile)
        {
        }
    }
}
