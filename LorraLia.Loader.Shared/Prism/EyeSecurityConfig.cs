// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using PoeShared.Modularity;

namespace LorraLia.Loader.Shared.Prism;

/// <summary>
/// The key that licences are checked against. None is set here: without the product's key no
/// licence passes the signature check.
/// </summary>
public sealed record EyeSecurityConfig : IPoeEyeConfigVersioned
{
    public string PublicKey { get; set; }

    public int Version { get; set; } = 1;
}
