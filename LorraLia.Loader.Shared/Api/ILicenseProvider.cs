// The loader's own shared contract (no file of the first commit holds it), written from its callers in 010.
namespace LorraLia.Loader.Shared.Api;

public interface ILicenseProvider
{
    string Username { get; }
}
