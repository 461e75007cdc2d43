// Stand-in for the maker's PoeShared library (not served by any registry): the factory the
// container hands out for IFactory<T>; each Create resolves a new T from the container.
using Unity;

namespace PoeShared.Prism;

public sealed class Factory<T> : IFactory<T>
{
    private readonly IUnityContainer container;

    public Factory(IUnityContainer container)
    {
        this.container = container;
    }

    public T Create()
    {
        return container.Resolve<T>();
    }
}
