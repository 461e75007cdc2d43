/*
 * Tree row for one aura in a selector that links auras to the evaluator currently held by the
 * parent view model. The add and remove commands put this aura's Id into that evaluator's
 * ItemsSource or take it out. A subscription mirrors membership into IsLinked, and a static binder
 * derives ParentIsLinked from the enclosing folder row. Both are tied to Anchors, so they stop
 * when the row is disposed.
 */
using System;
using LorraLia.Shared;
using PoeShared.Scaffolding.WPF;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Sync.Merge;
using PoeShared.Scaffolding;
using PropertyBinder;
using ReactiveUI;
using PoeShared.Logging;
using PoeShared.UI;
using PoeShared.Wpf.Commands;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class AuraListSelectorAuraTreeItemViewModel : ReactiveAuraTreeItemViewModel
{
    private readonly IAuraListEvaluatorViewModel parentViewModel;

    private static readonly Binder<AuraListSelectorAuraTreeItemViewModel> Binder = new();

    private readonly ICommand auraAddLinkCommand;
    private readonly ICommand auraRemoveLinkCommand;

    bool isLinked;
    bool parentIsLinked;

    static AuraListSelectorAuraTreeItemViewModel()
    {
        // True only when the parent is a selector folder that is linked itself or lies under a
        // linked folder; since each folder reads its own parent the same way, a link carries down
        // any depth. A null or other parent gives false.
        Binder.BindIf(x => x.Parent is AuraListSelectorFolderTreeItemViewModel, x => ((AuraListSelectorFolderTreeItemViewModel)x.Parent).IsLinked || ((AuraListSelectorFolderTreeItemViewModel)x.Parent).ParentIsLinked)
            .Else(_ => false).To(x => x.ParentIsLinked);
    }

    public AuraListSelectorAuraTreeItemViewModel(IAuraListEvaluatorViewModel parentViewModel, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node) : base(parentViewModel, node)
    {
        this.parentViewModel = parentViewModel;
        // With no evaluator, ItemsSource is null and the command does nothing.
        auraAddLinkCommand = CommandWrapper.Create(() => parentViewModel.ItemsSource?.Add(Id));
        auraRemoveLinkCommand = CommandWrapper.Create(() => parentViewModel.ItemsSource?.Remove(Id));
        // Linked while the shown evaluator holds this aura's id.
        parentViewModel.WhenAnyValue(x => x.ItemsSource)
            .Select(x => x == null ? Observable.Return(false) : x.WhenAnyValue(y => y.Count).Select(_ => x.Contains(Id)))
            .Switch()
            .Subscribe(x => IsLinked = x)
            .AddTo(Anchors);
        // Keeps ParentIsLinked following the parent folder for as long as this row lives.
        Binder.Attach(this).AddTo(Anchors);
    }

    public ICommand AddLinkCommand => auraAddLinkCommand;

    public ICommand RemoveLinkCommand => auraRemoveLinkCommand;

    /// <summary>
    /// Written only by the constructor's subscription; membership is checked again when ItemsSource
    /// is replaced or its Count changes, and reads false while there is no evaluator.
    /// </summary>
    public bool IsLinked
    {
        get => isLinked;
        private set => RaiseAndSetIfChanged(ref isLinked, value);
    }
    
    /// <summary>
    /// Written only by the static binder; lets the view show a row as covered by a folder link even
    /// when its own id is absent.
    /// </summary>
    public bool ParentIsLinked
    {
        get => parentIsLinked;
        private set => RaiseAndSetIfChanged(ref parentIsLinked, value);
    }
}
