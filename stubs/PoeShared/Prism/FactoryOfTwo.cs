// Stand-in for the maker's PoeShared library (not served by any registry): the factory the
// container hands out for IFactory<T, TParam1, TParam2>; each Create resolves a new T from the
// container, with the parameters given for T's dependencies of types TParam1 and TParam2.
using Unity;
using Unity.Resolution;

namespace PoeShared.Prism;

public sealed class Factory<T, TParam1, TParam2> : IFactory<T, TParam1, TParam2>
{
    private readonly IUnityContainer container;

    public Factory(IUnityContainer container)
    {
        this.container = container;
    }

    public T Create(TParam1 param1, TParam2 param2)
    {
        return container.Resolve<T>(new DependencyOverride<TParam1>(param1), new DependencyOverride<TParam2>(param2));
    }
}
