// The loader's own shared contract (no file of the first commit holds it), written from its caller in LorraLia.UI (UpdaterViewModel).
using System.Reflection;

namespace LorraLia.Loader.Api;

/// <summary>
/// The version of the running program's package.
/// </summary>
public static class AurasPackageVersion
{
    public static string Current => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
}
