// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System.Globalization;
using Grpc.Core;
using LorraLia.Loader.Shared.Api;

namespace LorraLia.Loader.Shared.Scaffolding;

public static class MetadataExtensions
{
    private static readonly string LoaderVersion = typeof(MetadataExtensions).Assembly.GetName().Version?.ToString() ?? "Unknown";

    public static void AddVersion(Metadata metadata, MetadataKey key)
    {
        metadata.Add(key.ToString().ToLowerInvariant(), LoaderVersion);
    }

    public static void AddLocale(Metadata metadata, CultureInfo locale)
    {
        metadata.Add("locale", (locale ?? CultureInfo.CurrentUICulture).Name);
    }
}
