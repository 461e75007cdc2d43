// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): the updater's
// package manager, which the module status panel takes and reads no member of.
namespace PoeShared.Squirrel.Update;

public interface IAppUpdateManager
{
}
