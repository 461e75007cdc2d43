// Stand-in for the maker's PoeShared.Squirrel library (not served by any registry): only the type,
// which AppBootstrapper's start context names in a field; no caller reads a member.
namespace PoeShared.Squirrel.Updater;

public interface IUpdateSourceProvider
{
}
