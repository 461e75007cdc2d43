// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System.Collections.Generic;

namespace LorraLia.Loader.Shared.Api;

public sealed record AuthenticationResponse
{
    public string License { get; set; }

    public IDictionary<string, string> AssemblyKeyByName { get; set; }
}
