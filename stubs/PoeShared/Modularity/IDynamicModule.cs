// Stand-in for the maker's PoeShared library (not served by any registry): a module that the
// module catalog finds at run time.
using Prism.Modularity;

namespace PoeShared.Modularity;

public interface IDynamicModule : IModule
{
}
