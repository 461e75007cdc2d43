/*
 * Versioned settings record holding an enabled flag and a clone identifier, with Version
 * satisfying IPoeEyeConfigVersioned.
 */
using Newtonsoft.Json;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Phantom;

internal sealed record PhantomConfig : IPoeEyeConfigVersioned
{
    public bool IsEnabled { get; set; }

    public string CloneId { get; set; }

    public int Version { get; set; }
}
