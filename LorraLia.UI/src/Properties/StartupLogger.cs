/*
 * Writes one debug log entry when this assembly's module is initialized, before other code in the
 * module runs.
 */
using System.Runtime.CompilerServices;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Properties;

internal static class StartupLogger
{
    private static readonly IFluentLog Log = typeof(StartupLogger).PrepareLogger();

    [ModuleInitializer]
    internal static void OnModuleInit()
    {
        Log.Debug("LorraLiaUi initialization started");
    }
}
