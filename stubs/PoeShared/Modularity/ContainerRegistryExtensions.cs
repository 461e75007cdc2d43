// Stand-in for the maker's PoeShared library (not served by any registry): registration helpers
// that modules call on Prism's container registry.
using System;
using System.Collections.Generic;
using Prism.Ioc;
using Unity;

namespace PoeShared.Modularity;

public static class ContainerRegistryExtensions
{
    /// <summary>
    /// One shared TTo for TFrom, created on its first resolve.
    /// </summary>
    public static void RegisterLazySingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
    {
        registry.Container.RegisterSingleton<TFrom, TTo>();
    }

    /// <summary>
    /// Records the pair of an aura part type and its editor type; the host reads all pairs with
    /// ResolveAll&lt;KeyValuePair&lt;Type, Type&gt;&gt;().
    /// </summary>
    public static void RegisterAura<TAura, TEditor>(this IContainerRegistry registry)
    {
        registry.Container.RegisterInstance(typeof(TAura).FullName, new KeyValuePair<Type, Type>(typeof(TAura), typeof(TEditor)));
    }
}
