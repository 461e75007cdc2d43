// Stand-in for the maker's PoeShared library (not served by any registry): resubscribes to a
// failed sequence after a delay.
using System;
using System.Reactive.Linq;

namespace PoeShared.Scaffolding;

public static class ObservableExtensions
{
    public static IObservable<T> RetryWithDelay<T>(this IObservable<T> source, TimeSpan delay)
    {
        return source.Catch<T, Exception>(_ => Observable.Timer(delay).SelectMany(_ => source.RetryWithDelay(delay)));
    }
}
