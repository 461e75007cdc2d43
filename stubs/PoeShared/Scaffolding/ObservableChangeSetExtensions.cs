// Stand-in for the maker's PoeShared library (not served by any registry): keeps a read-only
// collection that follows a DynamicData change set, and hands it out before the first change.
using System;
using System.Collections.ObjectModel;
using DynamicData;
using DynamicData.Binding;

namespace PoeShared.Scaffolding;

public static class ObservableChangeSetExtensions
{
    public static IObservable<IChangeSet<T>> BindToCollection<T>(this IObservable<IChangeSet<T>> source, out IReadOnlyObservableCollection<T> collection)
    {
        var items = new ObservableCollectionExtended<T>();
        collection = new ReadOnlyCollection<T>(items);
        return source.Bind(items);
    }

    private sealed class ReadOnlyCollection<T> : ReadOnlyObservableCollection<T>, IReadOnlyObservableCollection<T>
    {
        public ReadOnlyCollection(ObservableCollection<T> items) : base(items)
        {
        }
    }
}
