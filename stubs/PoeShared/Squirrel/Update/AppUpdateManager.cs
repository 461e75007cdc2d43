// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): the updater's
// package manager. The update server is a host this machine lacks, so it finds no update.
namespace PoeShared.Squirrel.Update;

public sealed class AppUpdateManager : IAppUpdateManager
{
}
