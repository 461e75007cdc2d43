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
using PoeShared.Bindables;
using PoeShared.Dialogs;
using PoeShared.Logging;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Unity;

namespace LorraLia.UI.FolderEditor;

/// <summary>
/// Editing state for one folder: the folder, its synchronization state and the editor for its sync
/// settings.
/// </summary>
internal sealed class FolderEditorViewModel : DisposableReactiveObject, IFolderEditorViewModel
{
    private static readonly IFluentLog Log = typeof(FolderEditorViewModel).PrepareLogger();
    private readonly AuraSyncService auraSyncService;
    private readonly AuraFolderSyncEditor auraSyncEditor;
    private static readonly Binder<FolderEditorViewModel> Binder = new();
    private IAuraFolderModel folder;
    private FolderSyncState folderSync;

    public IAuraFolderModel Folder
    {
        get => folder;
    }

    public FolderSyncState FolderSync
    {
        get => folderSync;
        // RaiseAndSetIfChanged notifies only when the new state differs, so assigning the same
        // state again raises no change.
        private set => this.RaiseAndSetIfChanged(ref folderSync, value);
    }

    public AuraFolderSyncEditor AuraSyncEditor => auraSyncEditor;

    /// <summary>
    /// Goes through the property setter so that replacing the state raises the change notification.
    /// </summary>
    private void SetFolderSync(FolderSyncState state)
    {
        FolderSync = state;
    }
}
