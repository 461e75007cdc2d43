// Stand-in for the maker's PoeShared library (not served by any registry): the interface that
// marks a plugin module for discovery on disk.
namespace PoeShared.Modularity;

public interface IDynamicModule : Prism.Modularity.IModule
{
}
