// Stand-in for Prism (the open-source MVVM library): the container contracts handed to modules,
// and their adapter over a Unity container.
using Unity;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        /// <summary>Registers TTo as the one shared instance for TFrom.</summary>
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        /// <summary>The Unity container under the registry, for the registration helpers of PoeShared.Prism.</summary>
        IUnityContainer Container { get; }
    }

    /// <summary>Handed to IModule.OnInitialized; no caller reads anything from it.</summary>
    public interface IContainerProvider
    {
    }

    internal sealed class UnityContainerAdapter : IContainerRegistry, IContainerProvider
    {
        private readonly IUnityContainer container;

        public UnityContainerAdapter(IUnityContainer container)
        {
            this.container = container;
        }

        public IUnityContainer Container => container;

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            container.RegisterSingleton<TFrom, TTo>();
        }
    }
}
