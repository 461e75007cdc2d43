// Stand-in for the maker's PoeShared library (not served by any registry): a page of the settings
// window that loads and saves one config record.
using System.Threading.Tasks;

namespace PoeShared.Modularity;

public interface ISettingsViewModel
{
    string ModuleName { get; }
}

public interface ISettingsViewModel<TConfig> : ISettingsViewModel
{

    Task Load(TConfig config);

    TConfig Save();
}
