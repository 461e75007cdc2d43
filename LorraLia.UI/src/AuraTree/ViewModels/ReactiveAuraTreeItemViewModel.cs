/*
 * Wraps one aura from a tree node as a tree view item, keeping its path, edit state, load, archive
 * and readiness flags in step with the aura through one static binder. Each counter is 0 or 1,
 * matching AuraCount of 1. Selection is mirrored both ways only while the owner keeps selection in
 * sync.
 */
using System;
using System.ComponentModel;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PropertyBinder;

namespace LorraLia.UI.AuraTree.ViewModels;

internal class ReactiveAuraTreeItemViewModel : TreeViewItemViewModelBase,
    IAuraTreeAuraNode,
    IAuraTreeItemMarker,
    ITreeViewItemViewModel,
    IDisposableReactiveObject,
    IDisposable,
    INotifyPropertyChanged,
    ICanBeSelected,
    IHasSelected,
    IHasId
{
    /// <summary>
    /// All instances share one binder, so the rules are declared once and each instance attaches to
    /// it.
    /// </summary>
    private static readonly Binder<ReactiveAuraTreeItemViewModel> Binder = new();

    static ReactiveAuraTreeItemViewModel()
    {
        Binder.Bind(x => x.Value.FullPath).To(x => x.FullPath);
        // With the line above, FullPath flows both ways between item and aura.
        Binder.Bind(x => x.FullPath).To(x => x.Value.FullPath);
        Binder.Bind(x => x.Value.EffectiveEditMode == AuraEditMode.None).To(x => x.IsEditable);
        Binder.Bind(x => !x.AllArchived && x.IsEditable).To(x => x.CanCreate);
        Binder.Bind(x => x.Value.IsLoaded).To(x => x.IsLoaded);
        Binder.Bind(x => x.Value.CreatedAt).To(x => x.CreatedAt);
        Binder.Bind(x => !x.Value.IsArchived && x.Value.Model != null ? 1 : 0).To(x => x.LoadedAuraCount);
        Binder.Bind(x => x.Value.IsInitialized ? 1 : 0).To(x => x.InitializedAuraCount);
        Binder.Bind(x => x.Value.IsArchived ? 1 : 0).To(x => x.ArchivedAuraCount);
        // IsReady is compared with true, so a null readiness counts as 0.
        Binder.Bind(x => x.Value.IsReady == true ? 1 : 0).To(x => x.ReadyAuraCount);
        Binder.Bind(x => x.IsVisible.Value == true ? 1 : 0).To(x => x.VisibleCount);
        Binder.BindIf(x => x.Owner.KeepSelectionInSync, x => x.Value.IsSelected).To(x => x.IsSelected);
        Binder.BindIf(x => x.Owner.KeepSelectionInSync, x => x.IsSelected).To(x => x.Value.IsSelected);
    }

    public ReactiveAuraTreeItemViewModel(IEyeTreeViewAdapter owner, ITreeNodeWithChildren<IAuraItemModel, string, ITreeViewItemViewModel> node) : base(node)
    {
        // The cast throws if the node's item is not an aura.
        Value = (IAuraTreeAura) node.Item;
        Owner = owner;
        AuraCount = 1;
        // Attach follows setting Value and Owner because the bindings read both; the subscription
        // ends with Anchors.
        Binder.Attach(this).AddTo(Anchors);
    }

    public IAuraTreeAura Value { get; }
}
