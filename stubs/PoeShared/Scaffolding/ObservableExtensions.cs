// Stand-in for the maker's PoeShared library (not served by any registry): resubscribes to a
// failed sequence after a delay; switches to the sequence a value selects (or one of two); pairs each value with
// the one before it (default for the first); subscribes for as long as an owner lives; drops the values of a sequence, keeping only that one came; subscribes so that a failing handler reports to onError.
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;

namespace PoeShared.Scaffolding;

public static class ObservableExtensions
{
    public static IObservable<T> RetryWithDelay<T>(this IObservable<T> source, TimeSpan delay)
    {
        return source.Catch<T, Exception>(_ => Observable.Timer(delay).SelectMany(_ => source.RetryWithDelay(delay)));
    }

    /// <summary>
    /// Follows the sequence selected by the latest value; emits nothing while that value is default.
    /// </summary>
    public static IObservable<TOut> SwitchIfNotDefault<TIn, TOut>(this IObservable<TIn> source, Func<TIn, IObservable<TOut>> selector)
    {
        return source.Select(x => EqualityComparer<TIn>.Default.Equals(x, default) ? Observable.Empty<TOut>() : selector(x)).Switch();
    }

    /// <summary>
    /// Follows the sequence that one selector or the other picks for the latest value.
    /// </summary>
    public static IObservable<TOut> SwitchIf<TIn, TOut>(this IObservable<TIn> source, Func<TIn, bool> condition, Func<TIn, IObservable<TOut>> trueSelector, Func<TIn, IObservable<TOut>> falseSelector)
    {
        return source.Select(x => condition(x) ? trueSelector(x) : falseSelector(x)).Switch();
    }

    public static IObservable<(T Previous, T Current)> WithPrevious<T>(this IObservable<T> source)
    {
        return source.Scan((Previous: default(T), Current: default(T)), (pair, value) => (pair.Current, value));
    }

    public static IObservable<TResult> WithPrevious<T, TResult>(this IObservable<T> source, Func<T, T, TResult> selector)
    {
        return source.WithPrevious().Select(x => selector(x.Previous, x.Current));
    }

    public static IDisposable SubscribeToUntilDisposed<T>(this IObservable<T> source, Action<T> onNext, IDisposableReactiveObject owner)
    {
        return source.Subscribe(onNext).AddTo(owner.Anchors);
    }

    public static IObservable<Unit> ToUnit<T>(this IObservable<T> source)
    {
        return source.Select(_ => Unit.Default);
    }

    /// <summary>An exception thrown while handling a value goes to onError, and the subscription stays.</summary>
    public static IDisposable SubscribeSafe<T>(this IObservable<T> observable, Action<T> onNext, Action<Exception> onError)
    {
        return observable.Subscribe(x =>
        {
            try
            {
                onNext(x);
            }
            catch (Exception e)
            {
                onError(e);
            }
        }, onError);
    }
}
