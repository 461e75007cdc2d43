// The loader's own shared contract (no file of the first commit holds it): the loader's hub API as
// LorraLia.UI's export dialog and share subscriptions hold it; its members come with the code that calls
// them.
namespace LorraLia.Loader.Shared.Api;

public partial class LoaderApi
{
}
