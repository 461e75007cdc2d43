// The loader's own interface (no file of the first commit holds it), under which
// PlusLoaderRegistrations registers LicensedModuleLoader; no caller uses a member of it.
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Security;

internal interface ILicensedModuleLoader : IDisposableReactiveObject
{
}
