// Stand-in for the maker's PoeShared library (not served by any registry): registers one
// singleton under several types, and adds a container extension only once.
using System;
using Unity;
using Unity.Extension;
using Unity.Lifetime;

namespace PoeShared.Scaffolding;

public static class UnityContainerExtensions
{
    public static IUnityContainer RegisterSingleton<T>(this IUnityContainer container, params Type[] registerAs)
    {
        container.RegisterType<T>(new ContainerControlledLifetimeManager());
        foreach (var type in registerAs)
        {
            container.RegisterFactory(type, c => c.Resolve<T>());
        }
        return container;
    }

    public static IUnityContainer AddNewExtensionIfNotExists<T>(this IUnityContainer container) where T : UnityContainerExtension
    {
        return container.Configure<T>() != null ? container : container.AddNewExtension<T>();
    }
}
