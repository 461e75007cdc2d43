// Stand-in for the maker's PoeShared library (not served by any registry): a node of a tree view,
// with its parent and its children, and the sort order and filter that its children follow.
using System;
using System.Collections.Generic;
using System.Reactive;
using DynamicData;
using PoeShared.Scaffolding;

namespace PoeShared.UI;

public interface ITreeViewItemViewModel
{
    ITreeViewItemViewModel Parent { get; }

    IReadOnlyObservableCollection<ITreeViewItemViewModel> Children { get; }

    IObservableList<ITreeViewItemViewModel> ChildrenList { get; }

    string Name { get; }

    bool MatchesFilter { get; }

    IComparer<ITreeViewItemViewModel> SortComparer { get; }

    Func<ITreeViewItemViewModel, IObservable<Unit>> ResortWhen { get; }

    Func<ITreeViewItemViewModel, IObservable<bool>> Filter { get; }
}
