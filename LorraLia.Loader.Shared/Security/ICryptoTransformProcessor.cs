// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
namespace LorraLia.Loader.Shared.Security;

public interface ICryptoTransformProcessor
{
    string ComputeHash(string text);
}
