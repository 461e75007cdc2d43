// Stand-in for the maker's PoeShared library (not served by any registry): the settings window that
// hosts the settings pages (ISettingsViewModel) of the program and its modules.
using PoeShared.Scaffolding;

namespace PoeShared.Modularity;

public interface IGenericSettingsViewModel : IDisposableReactiveObject
{
}

public sealed class GenericSettingsViewModel : DisposableReactiveObject, IGenericSettingsViewModel
{
}
