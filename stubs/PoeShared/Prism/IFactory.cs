// Stand-in for the maker's PoeShared library (not served by any registry): factories that the
// container hands to a class, so it can make new instances of T with or without a parameter.
namespace PoeShared.Prism;

public interface IFactory<out T>
{
    T Create();
}

public interface IFactory<out T, in TParam>
{
    T Create(TParam param);
}

public interface IFactory<out T, in TParam1, in TParam2>
{
    T Create(TParam1 param1, TParam2 param2);
}
