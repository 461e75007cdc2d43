/*
 * Tracks the sync state of whichever folder is being edited and feeds it to a sync editor. Each
 * Folder value goes to the sync service, whose emitted state becomes FolderSync, which a binder
 * pushes into the editor's Source. The editor, subscription and binder attachment are all tied to
 * Anchors.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using System.Windows;
using DynamicData;
using DynamicData.Binding;
using LorraLia.UI.Sync;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared;
using PoeShared.Dialogs;
using PoeShared.Logging;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;
using Unity;

namespace LorraLia.UI.FolderEditor;

internal sealed class FolderEditorViewModel : DisposableReactiveObject, IFolderEditorViewModel
{
    private static readonly IFluentLog Log = typeof(FolderEditorViewModel).PrepareLogger();
    private readonly AuraSyncService auraSyncService;
    private readonly AuraFolderSyncEditor auraSyncEditor;
    /// <summary>
    /// Rules are declared once in the static constructor and shared by every instance; each
    /// instance attaches them itself.
    /// </summary>
    private static readonly Binder<FolderEditorViewModel> Binder = new();
    private IAuraFolderModel folder;
    private FolderSyncState folderSync;

    static FolderEditorViewModel()
    {
        // The sync editor always edits the sync of the folder being shown, or nothing.
        Binder.Bind(x => x.FolderSync).To(x => x.AuraSyncEditor.Source);
    }

    public FolderEditorViewModel(AuraSyncService auraSyncService, AuraFolderSyncEditor auraSyncEditor)
    {
        this.auraSyncService = auraSyncService;
        this.auraSyncEditor = auraSyncEditor.AddTo(Anchors);
        // WhenAnyValue also emits the current Folder on subscription, so the service sees the
        // initial value, null included.
        auraSyncService.WatchFolderSyncs(this.WhenAnyValue(x => x.Folder))
            .Subscribe(SetFolderSync)
            .AddTo(Anchors);
        Binder.Attach(this).AddTo(Anchors);
    }

    public IAuraFolderModel Folder
    {
        get => folder;
        set => this.RaiseAndSetIfChanged(ref folder, value);
    }

    public FolderSyncState FolderSync
    {
        get => folderSync;
        // Private, so only the service subscription changes it.
        private set => this.RaiseAndSetIfChanged(ref folderSync, value);
    }

    public AuraFolderSyncEditor AuraSyncEditor => auraSyncEditor;

    private void SetFolderSync(FolderSyncState state)
    {
        FolderSync = state;
    }
}
