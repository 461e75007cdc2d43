// Stand-in for the maker's PoeShared library (not served by any registry): a re-entrant lock with
// a name; Enter holds it until the returned handle is disposed on the same thread.
using System;
using System.Reactive.Disposables;
using System.Threading;

namespace PoeShared.Services;

public sealed class NamedLock
{
    private readonly object gate = new();

    public NamedLock(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public IDisposable Enter()
    {
        Monitor.Enter(gate);
        return Disposable.Create(() => Monitor.Exit(gate));
    }
}
