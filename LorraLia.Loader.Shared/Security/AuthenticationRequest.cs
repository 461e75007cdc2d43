// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Security;

public sealed record AuthenticationRequest
{
    public string Username { get; set; }

    public string PasswordHash { get; set; }

    public string EnvironmentInfo { get; set; }

    public string ClientVersion { get; set; }
}
