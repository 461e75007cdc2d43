// Stand-in for the maker's PoeShared library (not served by any registry): resubscribes to a
// failed sequence after a delay; pairs each value with the one before it (default for the first);
// drops the values of a sequence, keeping only that one came.
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace PoeShared.Scaffolding;

public static class ObservableExtensions
{
    public static IObservable<T> RetryWithDelay<T>(this IObservable<T> source, TimeSpan delay)
    {
        return source.Catch<T, Exception>(_ => Observable.Timer(delay).SelectMany(_ => source.RetryWithDelay(delay)));
    }

    public static IObservable<(T Previous, T Current)> WithPrevious<T>(this IObservable<T> source)
    {
        return source.Scan((Previous: default(T), Current: default(T)), (pair, value) => (pair.Current, value));
    }

    public static IObservable<Unit> ToUnit<T>(this IObservable<T> source)
    {
        return source.Select(_ => Unit.Default);
    }
}
