/*
 * Backs the editor for one folder's sync state, held in Source, and exposes commands that act on
 * it. The constructor watches Source so that CanUpload, the pending-changes preview and the log
 * document follow whichever sync is shown. Every subscription and command is added to Anchors, so
 * they are disposed together with the editor. Every command handler reads Source without a null
 * check, so it expects a Source to be set. Download and Upload each finish their first step before
 * calling ApplyPendingChanges.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DynamicData;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Sharing.Services;
using LorraLia.UI.Sync.Subscriptions;
using PoeShared.Dialogs.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sync;

internal sealed class AuraFolderSyncEditor : AuraPropertiesEditorBase<FolderSyncState>
{
    private static readonly Binder<AuraFolderSyncEditor> Binder = new();
    private readonly AuraSyncService auraFolderSyncService;
    private readonly IEyeAuraWorkspace workspace;
    private readonly IAuraTreeConfigSerializer treeConfigSerializer;

    private readonly ShareProviderRegistry shareUriProvider;
    private readonly IMessageBoxService messageBoxService;
    private readonly IClipboardManager clipboardManager;

    /// <summary>
    /// Cached from Source by the constructor, which raises the change notification itself because
    /// this field has no notifying setter.
    /// </summary>
    private bool canUpload;
    public bool CanUpload => canUpload;

    private string pendingChangesPreview;
    public string PendingChangesPreview
    {
        get => pendingChangesPreview;
        private set => pendingChangesPreview = value;
    }

    public ICommand CopyIdToClipboardCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand UnsyncCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand UploadCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICSharpCode.AvalonEdit.Document.TextDocument SynchronizationLogText { get; }

    public AuraFolderSyncEditor(
        AuraSyncService auraFolderSyncService,
        IEyeAuraWorkspace workspace,
        IAuraTreeConfigSerializer treeConfigSerializer,
        ShareProviderRegistry shareUriProvider,
        IMessageBoxService messageBoxService,
        IClipboardManager clipboardManager)
    {
        this.auraFolderSyncService = auraFolderSyncService;
        this.workspace = workspace;
        this.treeConfigSerializer = treeConfigSerializer;
        this.shareUriProvider = shareUriProvider;
        this.messageBoxService = messageBoxService;
        this.clipboardManager = clipboardManager;
        SynchronizationLogText = new ICSharpCode.AvalonEdit.Document.TextDocument();

        // Only a source that takes changes back can be uploaded to.
        this.WhenAnyValue(x => x.Source)
            .Subscribe(x =>
            {
                // The comparison with true turns a null Source into false, so CanUpload is false
                // when nothing is shown.
                canUpload = x?.Subscription.IsEditable == true;
                RaisePropertyChanged(nameof(CanUpload));
            })
            .AddTo(Anchors);
        // This fires when either Source or its PendingChanges changes. A null Source or null
        // changes give a null preview.
        this.WhenAnyValue(x => x.Source.PendingChanges)
            .Subscribe(x => SetPatch(x?.ToFormattedString()))
            .AddTo(Anchors);
        // The log of the shown sync, as the text the view shows.
        this.WhenAnyValue(x => x.Source)
            .Select(x => x == null ? Observable.Return<IReadOnlyCollection<string>>(Array.Empty<string>()) : x.SynchronizationLog.Connect().ToCollection())
            .Switch()
            .Subscribe(x =>
            {
                // Switch drops the previous Source's log stream, so only the current sync's
                // entries are written here. A null Source yields an empty list, which clears the
                // text. For example, entries "a" and "b" become two lines.
                SynchronizationLogText.Text = string.Join(Environment.NewLine, x);
                RaisePropertyChanged(nameof(SynchronizationLogText));
            })
            .AddTo(Anchors);

        // Each handler is async and runs against whatever Source is current at the time it
        // executes.
        CopyIdToClipboardCommand = CommandWrapper.Create(CopyIdToClipboardExecuted).AddTo(Anchors);
        ApplyCommand = CommandWrapper.Create(ApplyExecuted).AddTo(Anchors);
        UnsyncCommand = CommandWrapper.Create(UnsyncExecuted).AddTo(Anchors);
        ResetCommand = CommandWrapper.Create(ResetExecuted).AddTo(Anchors);
        UploadCommand = CommandWrapper.Create(UploadExecuted).AddTo(Anchors);
        DownloadCommand = CommandWrapper.Create(DownloadExecuted).AddTo(Anchors);
    }

    private void SetPatch(string patchText)
    {
        PendingChangesPreview = patchText;
    }

    private async Task ApplyExecuted()
    {
        await Source.ApplyPendingChanges();
    }

    private async Task CopyIdToClipboardExecuted()
    {
        // The subscription type picks what is copied: the serialized aura tree, the share link, or
        // the local folder path. Any other type throws.
        var text = Source.Subscription switch
        {
            AuraFolderValueSubscription valueSubscription => treeConfigSerializer.Serialize(valueSubscription.Properties.AuraTree),
            ShareAuraSubscription shareSubscription => shareUriProvider.ToUri(shareSubscription.Properties.ShareId).ToString(),
            LocalFolderSubscription localSubscription => localSubscription.Properties.FolderPath,
            _ => throw new ArgumentOutOfRangeException(StringTable.GetString(2222), $"{StringTable.GetString(2209)}{Source.Subscription}")
        };
        clipboardManager.SetText(text);
    }

    private async Task DownloadExecuted()
    {
        // The apply step starts only after the tree refresh has finished.
        await Source.Subscription.RefreshTree();
        await Source.ApplyPendingChanges();
    }

    private async Task UploadExecuted()
    {
        // Changes are published before pending changes are applied, and the two steps never
        // overlap.
        await Source.PublishChanges();
        await Source.ApplyPendingChanges();
    }

    private async Task UnsyncExecuted()
    {
        // Sync is stopped by target folder. Nothing is awaited, so this completes synchronously.
        auraFolderSyncService.StopSync(Source.TargetFolder);
    }

    private async Task ResetExecuted()
    {
        // If the user declines the confirmation, nothing is recalculated.
        if (!await messageBoxService.ShowConfirmation(StringTable.GetString(2113), StringTable.GetString(2170)))
        {
            return;
        }

        await Source.RecalculateActualTreeConfig();
    }
}
