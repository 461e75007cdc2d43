// Stand-in for the maker's PoeShared library (not served by any registry): a tree view node that
// keeps its children in a list. Setting Parent moves the node from its old parent's children to
// the new parent's.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using DynamicData;
using DynamicData.Binding;
using PoeShared.Scaffolding;

namespace PoeShared.UI;

public abstract class TreeViewItemViewModel : DisposableReactiveObject, ITreeViewItemViewModel
{
    private readonly SourceList<ITreeViewItemViewModel> children = new();
    private ITreeViewItemViewModel parent;
    private string name;
    private bool isExpanded;
    private bool isSelected;
    private AnnotatedBoolean isVisible = new(true, "Visible until told otherwise");
    private AnnotatedBoolean isExpandable = new(true, "Expandable until told otherwise");
    private bool matchesFilter = true;
    private IComparer<ITreeViewItemViewModel> sortComparer;
    private Func<ITreeViewItemViewModel, IObservable<Unit>> resortWhen;
    private Func<ITreeViewItemViewModel, IObservable<bool>> filter;

    protected TreeViewItemViewModel()
    {
        var items = new ObservableCollectionExtended<ITreeViewItemViewModel>();
        children.Connect().Bind(items).Subscribe().AddTo(Anchors);
        children.AddTo(Anchors);
        Children = new ReadOnlyChildren(items);
    }

    public IReadOnlyObservableCollection<ITreeViewItemViewModel> Children { get; }

    public IObservableList<ITreeViewItemViewModel> ChildrenList => children;

    public ITreeViewItemViewModel Parent
    {
        get => parent;
        set
        {
            if (ReferenceEquals(parent, value))
            {
                return;
            }

            for (var ancestor = value; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ReferenceEquals(ancestor, this))
                {
                    throw new InvalidOperationException($"{this} cannot be placed under itself or its own descendant {value}");
                }
            }

            // Parents whose children list can be edited (such as this class) take the node in.
            (parent?.ChildrenList as ISourceList<ITreeViewItemViewModel>)?.Remove(this);
            (value?.ChildrenList as ISourceList<ITreeViewItemViewModel>)?.Add(this);
            RaiseAndSetIfChanged(ref parent, value);
        }
    }

    public string Name
    {
        get => name;
        set => RaiseAndSetIfChanged(ref name, value);
    }

    public bool IsExpanded
    {
        get => isExpanded;
        set => RaiseAndSetIfChanged(ref isExpanded, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => RaiseAndSetIfChanged(ref isSelected, value);
    }

    public AnnotatedBoolean IsVisible
    {
        get => isVisible;
        set => RaiseAndSetIfChanged(ref isVisible, value);
    }

    public AnnotatedBoolean IsExpandable
    {
        get => isExpandable;
        set => RaiseAndSetIfChanged(ref isExpandable, value);
    }

    public bool MatchesFilter
    {
        get => matchesFilter;
        set => RaiseAndSetIfChanged(ref matchesFilter, value);
    }

    public IComparer<ITreeViewItemViewModel> SortComparer
    {
        get => sortComparer;
        set => RaiseAndSetIfChanged(ref sortComparer, value);
    }

    public Func<ITreeViewItemViewModel, IObservable<Unit>> ResortWhen
    {
        get => resortWhen;
        set => RaiseAndSetIfChanged(ref resortWhen, value);
    }

    public Func<ITreeViewItemViewModel, IObservable<bool>> Filter
    {
        get => filter;
        set => RaiseAndSetIfChanged(ref filter, value);
    }

    private sealed class ReadOnlyChildren : ReadOnlyObservableCollection<ITreeViewItemViewModel>, IReadOnlyObservableCollection<ITreeViewItemViewModel>
    {
        public ReadOnlyChildren(ObservableCollection<ITreeViewItemViewModel> items) : base(items)
        {
        }
    }
}
