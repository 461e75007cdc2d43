using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using DynamicData;

namespace LorraLia.UI.Scaffolding
{
    /// <summary>
    /// Keys a cache by a member that changes, such as a path: each change of the member moves the
    /// item from its old key to its new one.
    /// </summary>
    internal static class ChangeKeyExtensions
    {
        public static IObservable<IChangeSet<TObject, TKey>> ChangeKeyOnChange<TObject, TSourceKey, TKey>(
            this IObservable<IChangeSet<TObject, TSourceKey>> source,
            Expression<Func<TObject, TKey>> keySelector)
            where TObject : INotifyPropertyChanged
            where TSourceKey : notnull
            where TKey : notnull
        {
            var selectKey = keySelector.Compile();
            return Observable.Defer(() =>
            {
                var keys = new Dictionary<TSourceKey, TKey>();
                return source.AutoRefresh(keySelector).Select(changes =>
                {
                    var result = new ChangeSet<TObject, TKey>();
                    foreach (var change in changes)
                    {
                        var known = keys.TryGetValue(change.Key, out var oldKey);
                        if (change.Reason == ChangeReason.Remove)
                        {
                            result.Add(new Change<TObject, TKey>(ChangeReason.Remove, known ? oldKey : selectKey(change.Current), change.Current));
                            keys.Remove(change.Key);
                            continue;
                        }

                        var key = selectKey(change.Current);
                        keys[change.Key] = key;
                        if (known && EqualityComparer<TKey>.Default.Equals(oldKey, key))
                        {
                            result.Add(new Change<TObject, TKey>(change.Reason, key, change.Current, change.Previous));
                            continue;
                        }

                        if (known)
                        {
                            result.Add(new Change<TObject, TKey>(ChangeReason.Remove, oldKey, change.Previous.HasValue ? change.Previous.Value : change.Current));
                        }

                        result.Add(new Change<TObject, TKey>(ChangeReason.Add, key, change.Current));
                    }

                    return (IChangeSet<TObject, TKey>) result;
                }).NotEmpty();
            });
        }
    }
}
