// Stand-in for the maker's PoeShared library (not served by any registry): wraps a value so that
// it prints as its type and value.
namespace PoeShared.Evaluators;

public readonly record struct ValueHolder<T>(T Value)
{
    public override string ToString() => Value == null ? "null" : $"{Value.GetType().Name} {Value}";
}
