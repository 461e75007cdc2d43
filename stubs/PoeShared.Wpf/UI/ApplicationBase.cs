// Stand-in for the maker's PoeShared library (not served by any registry): the WPF application
// base that App.xaml names. It creates the Unity container that the application registers into
// and hands to its bootstrapper, with the settings record of each type (IConfigProvider<T>) served
// over the program's IConfigProvider, and the application's logger.
using System.Windows;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Unity;

namespace PoeShared.UI;

public abstract class ApplicationBase : Application
{
    protected ApplicationBase()
    {
        Log = GetType().PrepareLogger();
        Container = new UnityContainer();
        Container.RegisterSingleton(typeof(IConfigProvider<>), typeof(GenericConfigProvider<>));
    }

    public IUnityContainer Container { get; }

    protected IFluentLog Log { get; }
}
