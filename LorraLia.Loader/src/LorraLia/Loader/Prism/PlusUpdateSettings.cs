/*
 * Supplies a static list of known update sources, each a URI with a description.
 */
using PoeShared.Squirrel.Updater;

namespace LorraLia.Loader.Prism;

internal static class PlusUpdateSettings
{
  /// <summary>
  /// Currently holds exactly one source entry.
  /// </summary>
  public static readonly UpdateSourceInfo[] WellKnownUpdateSources = new[]
  {
    new UpdateSourceInfo { Uri = @"https://downloads.example/releases", Description = "Microsoft Azure" },
  };
}
