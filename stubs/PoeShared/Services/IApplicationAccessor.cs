// Stand-in for the maker's PoeShared library (not served by any registry): ends the program.
namespace PoeShared.Services;

public interface IApplicationAccessor
{
    void Exit();
}
