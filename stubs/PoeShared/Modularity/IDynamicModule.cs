// Stand-in for the maker's PoeShared library (not served by any registry): a plugin module that
// the module catalog finds and initializes, a Prism module.
using Prism.Modularity;

namespace PoeShared.Modularity;

public interface IDynamicModule : IModule
{
}
