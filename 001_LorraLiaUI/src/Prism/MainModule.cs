using PoeShared;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace LorraLia.UI.Prism;

internal sealed partial class MainModule : IModule
{
    private readonly IUnityContainer container;

    /// <summary>
    /// The module keeps the container it is constructed with; a null container fails here, at
    /// construction, rather than at first use.
    /// </summary>
    public MainModule(IUnityContainer container)
    {
        Guard.ArgumentNotNull(container, nameof(container));
        this.container = container;
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
    }
}
