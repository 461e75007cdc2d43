// Stand-in for the maker's PoeShared library (not served by any registry): a reactive object with a
// logger named after its type.
using PoeShared.Logging;

namespace PoeShared.Scaffolding;

public abstract class DisposableReactiveObjectWithLogger : DisposableReactiveObject
{
    protected DisposableReactiveObjectWithLogger()
    {
        Log = GetType().PrepareLogger();
    }

    protected IFluentLog Log { get; }
}
