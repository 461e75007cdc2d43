// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System;
using System.Reactive.Linq;
using Grpc.Core;

namespace LorraLia.Loader.Shared.Scaffolding;

public static class GrpcExtensions
{
    /// <summary>
    /// Reads a server stream as an observable; disposing the subscription stops the reading.
    /// </summary>
    public static IObservable<T> AsObservable<T>(this IAsyncStreamReader<T> reader)
    {
        return Observable.Create<T>(async (observer, token) =>
        {
            while (await reader.MoveNext(token))
            {
                observer.OnNext(reader.Current);
            }
            observer.OnCompleted();
        });
    }
}
