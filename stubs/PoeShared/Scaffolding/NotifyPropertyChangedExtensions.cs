// Stand-in for the maker's PoeShared library (not served by any registry): a change of any of the
// named properties of an object, as an observable.
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;

namespace PoeShared.Scaffolding;

public static class NotifyPropertyChangedExtensions
{
    public static IObservable<EventPattern<PropertyChangedEventArgs>> WhenAnyProperty<T>(this T source, params Expression<Func<T, object>>[] properties) where T : INotifyPropertyChanged
    {
        var names = properties.Select(x => (x.Body is UnaryExpression unary ? unary.Operand : x.Body) as MemberExpression).Select(x => x?.Member.Name).ToArray();
        return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => source.PropertyChanged += h, h => source.PropertyChanged -= h)
            .Where(x => names.Length == 0 || names.Contains(x.EventArgs.PropertyName));
    }

    /// <summary>The first value of the property that meets the condition, waited for at most timeout.</summary>
    public static async Task<TValue> WaitForValueAsync<T, TValue>(this T source, Expression<Func<T, TValue>> property, Func<TValue, bool> condition, TimeSpan timeout) where T : INotifyPropertyChanged
    {
        var values = source.WhenAnyValue(property).Where(condition).Take(1);
        return await (timeout == TimeSpan.MaxValue ? values : values.Timeout(timeout));
    }
}
