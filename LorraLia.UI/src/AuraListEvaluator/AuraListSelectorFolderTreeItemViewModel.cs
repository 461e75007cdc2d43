/*
 * Tree row for a folder in the same selector, linking the folder as a whole to the evaluator held
 * by the parent view model. Adding goes through AddFolderById, while removing takes the folder id
 * out with the same Remove used for auras. IsLinked mirrors whether ItemsSource holds the id, and
 * ParentIsLinked is derived from the enclosing folder by a static binder. Child rows read both
 * flags, so one link lights up every selector row beneath it.
 */
using System;
using System.Linq;
using LorraLia.UI.Sync;
using PoeShared.Scaffolding.WPF;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Sync.Merge;
using PoeShared.Scaffolding;
using PoeShared.Wpf.Scaffolding;
using Prism.Commands;
using PropertyBinder;
using ReactiveUI;
using PoeShared.Logging;
using PoeShared.UI;
using PoeShared.Wpf.Commands;
using Unity;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class AuraListSelectorFolderTreeItemViewModel : ReactiveFolderTreeItemViewModel
{
    private readonly IAuraListEvaluatorViewModel parentViewModel;

    private static readonly Binder<AuraListSelectorFolderTreeItemViewModel> Binder = new();

    private readonly ICommand folderAddLinkCommand;
    private readonly ICommand folderRemoveLinkCommand;

    bool isLinked;
    bool parentIsLinked;

    static AuraListSelectorFolderTreeItemViewModel()
    {
        // Same rule as for aura rows: a parent folder that is linked, or itself under a link,
        // marks this folder too; any other or null parent gives false.
        Binder.BindIf(x => x.Parent is AuraListSelectorFolderTreeItemViewModel, x => ((AuraListSelectorFolderTreeItemViewModel)x.Parent).IsLinked || ((AuraListSelectorFolderTreeItemViewModel)x.Parent).ParentIsLinked)
            .Else(_ => false).To(x => x.ParentIsLinked);
    }

    /// <summary>
    /// The sync service is only handed on to the base class.
    /// </summary>
    public AuraListSelectorFolderTreeItemViewModel(IAuraListEvaluatorViewModel parentViewModel, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node, IAuraSyncService syncService) : base(parentViewModel, node, syncService)
    {
        this.parentViewModel = parentViewModel;
        // A linked folder links the auras below it, those it holds later included.
        folderAddLinkCommand = CommandWrapper.Create(() => parentViewModel.ItemsSource?.AddFolderById(Id));
        // Does nothing while no evaluator is present, as ItemsSource is then null.
        folderRemoveLinkCommand = CommandWrapper.Create(() => parentViewModel.ItemsSource?.Remove(Id));
        // Linked while the shown evaluator holds this folder's id.
        parentViewModel.WhenAnyValue(x => x.ItemsSource)
            .Select(x => x == null ? Observable.Return(false) : x.WhenAnyValue(y => y.Count).Select(_ => x.Contains(Id)))
            .Switch()
            .Subscribe(x => IsLinked = x)
            .AddTo(Anchors);
        // The binding lives in Anchors, so it ends when this row is disposed.
        Binder.Attach(this).AddTo(Anchors);
    }

    public ICommand AddLinkCommand => folderAddLinkCommand;

    public ICommand RemoveLinkCommand => folderRemoveLinkCommand;

    /// <summary>
    /// Set only by the membership subscription; reads false while there is no evaluator.
    /// </summary>
    public bool IsLinked
    {
        get => isLinked;
        private set => RaiseAndSetIfChanged(ref isLinked, value);
    }

    /// <summary>
    /// Set only by the static binder, from the parent folder's two flags.
    /// </summary>
    public bool ParentIsLinked
    {
        get => parentIsLinked;
        private set => RaiseAndSetIfChanged(ref parentIsLinked, value);
    }
}
