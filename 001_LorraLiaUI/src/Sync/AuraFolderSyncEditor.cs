using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LorraLia.Shared;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Sharing.Services;
using LorraLia.UI.Sync.Subscriptions;
using PoeShared.Dialogs.Services;
using PoeShared.Native;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sync;

internal sealed class AuraFolderSyncEditor : AuraPropertiesEditorBase<FolderSyncState>
{
    private static readonly Binder<AuraFolderSyncEditor> Binder = new();
    private readonly AuraSyncService auraFolderSyncService;
    private readonly IEyeAuraWorkspace workspace;
    private readonly IAuraTreeConfigSerializer treeConfigSerializer;

    private readonly AuraSharingService shareUriProvider;
    private readonly IMessageBoxService messageBoxService;
    private readonly IClipboardManager clipboardManager;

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

    private void SetPatch(string patchText)
    {
        PendingChangesPreview = patchText;
    }

    private async Task ApplyExecuted()
    {
        await Source.Sync();
    }

    private async Task CopyIdToClipboardExecuted()
    {
        // Each subscription kind copies a different identifier: the serialized tree for an
        // embedded value, the share link for a shared source, the folder path for a local one. Any
        // other subscription type throws.
        var text = Source.Subscription switch
        {
            AuraFolderValueSubscription valueSubscription => treeConfigSerializer.Serialize(valueSubscription.Properties.AuraTree),
            ShareAuraSubscription shareSubscription => shareUriProvider.ToUri(shareSubscription.Properties.ShareId).ToString(),
            LocalFolderSubscription localSubscription => localSubscription.Properties.FolderPath,
            _ => throw new ArgumentOutOfRangeException(TextResources.GetString(2222), $"{TextResources.GetString(2209)}{Source.Subscription}")
        };
        clipboardManager.SetText(text);
    }

    private async Task DownloadExecuted()
    {
        // Refresh pulls the latest remote state into the subscription first, so the following Sync
        // applies the downloaded content rather than the cached one.
        await Source.Subscription.Refresh();
        await Source.Sync();
    }

    private async Task UploadExecuted()
    {
        // Sync runs after the upload so the folder and pending changes reflect what was just sent.
        await Source.Upload();
        await Source.Sync();
    }

    private async Task UnsyncExecuted()
    {
        // Unsync acts on the target folder itself, detaching it from its source without any
        // confirmation.
        auraFolderSyncService.Unsync(Source.TargetFolder);
    }

    private async Task ResetExecuted()
    {
        // Reset discards local changes, so it only proceeds when the user confirms; declining
        // returns without touching the folder.
        if (!await messageBoxService.ShowConfirmation(TextResources.GetString(2113), TextResources.GetString(2170)))
        {
            return;
        }

        await Source.Reset();
    }
}
