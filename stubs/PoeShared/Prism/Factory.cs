// Stand-in for the maker's PoeShared library (not served by any registry): the factory the
// container hands out for IFactory<T, TParam>; each Create resolves a new T from the container,
// with the parameter given for T's dependency of type TParam.
using Unity;
using Unity.Resolution;

namespace PoeShared.Prism;

public sealed class Factory<T, TParam> : IFactory<T, TParam>
{
    private readonly IUnityContainer container;

    public Factory(IUnityContainer container)
    {
        this.container = container;
    }

    public T Create(TParam param)
    {
        return container.Resolve<T>(new DependencyOverride<TParam>(param));
    }
}
