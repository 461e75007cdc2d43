using PoeShared;
using PoeShared.Squirrel.Updater;
using PoeShared.Squirrel.Updater.Services;

namespace LorraLia.UI.Prism.Modularity;

internal static class UpdateSettings
{
    /// <summary>
    /// Readonly fixes only the array reference. The entries themselves can still be replaced.
    /// </summary>
    public static readonly UpdateSourceInfo[] WellKnownUpdateSources;
}
