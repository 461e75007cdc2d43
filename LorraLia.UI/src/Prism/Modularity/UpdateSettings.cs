using System;
using PoeShared;
using PoeShared.Squirrel.Updater;

namespace LorraLia.UI.Prism.Modularity;

internal static class UpdateSettings
{
    /// <summary>
    /// Readonly fixes only the array reference. The entries themselves can still be replaced.
    /// </summary>
    public static readonly UpdateSourceInfo[] WellKnownUpdateSources =
    {
        // The update server is a host this machine lacks: its address is a setting (the
        // LORRALIA_UPDATE_SERVER environment variable) that points at this machine unless set.
        new UpdateSourceInfo
        {
            Uri = Environment.GetEnvironmentVariable("LORRALIA_UPDATE_SERVER") ?? "http://127.0.0.1:5080/releases",
            Description = "Update server",
        },
    };
}
