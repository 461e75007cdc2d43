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

    /// <summary>
    /// ParentIsLinked is true when the parent is a selector folder that is linked itself or is
    /// covered by its own parent, so coverage flows down the whole chain.
    /// </summary>
    static AuraListSelectorAuraTreeItemViewModel()
    {
        // Any other parent, including none, yields false; the type test comes before the cast so
        // the cast never fails.
        Binder.BindIf(x => x.Parent is AuraListSelectorFolderTreeItemViewModel, x => ((AuraListSelectorFolderTreeItemViewModel)x.Parent).IsLinked || ((AuraListSelectorFolderTreeItemViewModel)x.Parent).ParentIsLinked)
            .Else(_ => false).To(x => x.ParentIsLinked);
    }

    public ICommand AddLinkCommand => auraAddLinkCommand;

    public ICommand RemoveLinkCommand => auraRemoveLinkCommand;

    public bool IsLinked
    {
        get => isLinked;
        // Only raises a change notification when the value actually differs.
        private set => RaiseAndSetIfChanged(ref isLinked, value);
    }
    
    public bool ParentIsLinked
    {
        get => parentIsLinked;
    }
}
