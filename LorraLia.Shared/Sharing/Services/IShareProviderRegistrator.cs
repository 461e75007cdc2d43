// The product's own shared contract (no file of the first commit holds it): where a module adds
// its share provider, as LorraLia.UI's ShareProviderRegistry implements it.
namespace LorraLia.Shared.Sharing.Services;

public interface IShareProviderRegistrator
{
    void Register(IShareProvider shareProvider);
}
