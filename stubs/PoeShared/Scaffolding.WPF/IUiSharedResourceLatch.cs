// Stand-in for the maker's PoeShared library (not served by any registry): only the type, which
// PrismModuleLoader names in a field that nothing reads.
namespace PoeShared.Scaffolding.WPF;

public interface IUiSharedResourceLatch
{
}
