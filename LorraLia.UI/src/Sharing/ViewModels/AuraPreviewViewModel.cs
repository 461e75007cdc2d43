/*
 * Keeps a list of tree items for an aura preview and exposes it as a read-only observable
 * collection that follows a private source list. The source list and its binding subscription are
 * added to Anchors, so both end when the view model is disposed.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Services;
using PoeShared.UI;
using Unity;
using Unity.Resolution;

namespace LorraLia.UI.Sharing.ViewModels;

internal sealed class AuraPreviewViewModel : DisposableReactiveObject, AuraPreviewViewModel2, INotifyPropertyChanged
{
    static readonly IFluentLog Log = typeof(AuraPreviewViewModel).PrepareLogger();

    private readonly SourceListEx<ITreeViewItemViewModel> source;

    private AuraTreeConfig content;

    public AuraPreviewViewModel()
    {
        source = new SourceListEx<ITreeViewItemViewModel>().AddTo(Anchors);
        // Bind fills previewData and keeps it in step with each change to source; without the
        // Subscribe call the binding pipeline would never run.
        source.Connect().Bind(out var previewData).Subscribe().AddTo(Anchors);
        PreviewData = previewData;
    }

    public AuraTreeConfig Content => content;

    public System.Collections.ObjectModel.ReadOnlyObservableCollection<ITreeViewItemViewModel> PreviewData { get; }

    private static TextEyeTreeItemViewModel ToTreeItem(IAuraProperties aura)
    {
        // The item name is the aura's full path when it has one; otherwise it is the aura's safe
        // string form.
        return new TextEyeTreeItemViewModel
        {
            Name = aura is IHasPath hasPath ? hasPath.FullPath : aura.ToStringSafe()
        };
    }
}
