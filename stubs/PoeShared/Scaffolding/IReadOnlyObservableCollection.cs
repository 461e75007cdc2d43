// Stand-in for the maker's PoeShared library (not served by any registry): a read-only list that
// raises its changes.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace PoeShared.Scaffolding;

public interface IReadOnlyObservableCollection<out T> : IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
{
}
