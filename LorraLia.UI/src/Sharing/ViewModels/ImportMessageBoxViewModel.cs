/*
 * Backs an import dialog for aura trees. Setting Content triggers a download that either fetches a
 * share by URI or deserializes the text directly into the previewable AuraTree. Import then
 * optionally prefixes every aura and folder path with ImportPath, hands a snapshot to the
 * workspace for conflict resolution, selects the first found item and closes the dialog. Both
 * commands rent the same busy latch, and its state is mirrored into IsBusy, so content changes
 * that arrive during either operation start no new download. Failures in either command set
 * StatusText and rethrow.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorraLia.Shared.Sharing.Services;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Properties;
using LorraLia.UI.Prism.Modularity;
using LorraLia.UI.Sharing.Services;
using Humanizer;
using PoeShared.Dialogs.Services;
using PoeShared.Dialogs.ViewModels;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using PoeShared.Services;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Sharing.ViewModels;

internal sealed class ImportMessageBoxViewModel : DisposableReactiveObject, IMessageBoxViewModel<string>
{
    private static readonly IFluentLog Log = typeof(ImportMessageBoxViewModel).PrepareLogger();
    private readonly IEyeAuraWorkspace workspace;
    private readonly IClipboardManager clipboardManager;
    private readonly IAuraTreeConfigSerializer auraSerializer;
    private readonly ShareProviderRegistry sharingService;
    private readonly SharedResourceLatch busyLatch;
    private static readonly Binder<ImportMessageBoxViewModel> Binder = new();

    private string content;
    private bool isBusy;
    private AuraTreeConfig auraTree;
    private string? importPath;
    private string? statusText;
    private bool closeOnClickAway;

    public ImportMessageBoxViewModel(AuraPreviewViewModel2 auraPreview, IEyeAuraWorkspace workspace, IClipboardManager clipboardManager, IAuraTreeConfigSerializer auraSerializer, ShareProviderRegistry sharingService, IMessageBoxService messageBoxService)
    {
        this.workspace = workspace;
        this.clipboardManager = clipboardManager;
        this.auraSerializer = auraSerializer;
        this.sharingService = sharingService;
        // Registered with the view model's disposables so the latch is released together with it.
        busyLatch = this.RegisterDisposable(new SharedResourceLatch());
        AuraPreview = auraPreview;
        CloseCommand = CommandWrapper.Create(Close);
        ImportCommand = CommandWrapper.Create(Import);
        DownloadCommand = CommandWrapper.Create(Download);
        // The result argument is ignored: Close passes Content and Import passes null, but both
        // just close the dialog through the message box service.
        CloseController = new ParameterizedCloseController<IMessageBoxService, string>(messageBoxService, _ => messageBoxService.CloseDialog());
        // OnContentChanged reads IsBusy, so while the latch is rented, new content is dropped
        // rather than queued.
        busyLatch.WhenAnyValue(x => x.IsBusy).Subscribe(x => IsBusy = x).AddTo(Anchors);
        // Pasted content (a share link or the text of auras) starts the download at once.
        this.WhenAnyValue(x => x.Content).Subscribe(OnContentChanged).AddTo(Anchors);
    }
    
    public AuraPreviewViewModel2 AuraPreview { get; }

    public CommandWrapper CloseCommand { get; }

    public CommandWrapper ImportCommand { get; }

    public CommandWrapper DownloadCommand { get; }

    public string Content
    {
        get => content;
        set
        {
            if (string.Equals(content, value, StringComparison.Ordinal))
            {
                return;
            }

            content = value;
            RaisePropertyChanged();
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (isBusy == value)
            {
                return;
            }

            isBusy = value;
            RaisePropertyChanged();
        }
    }

    public AuraTreeConfig AuraTree
    {
        get => auraTree;
        private set
        {
            if (auraTree == value)
            {
                return;
            }

            auraTree = value;
            RaisePropertyChanged();
        }
    }

    public string? ImportPath
    {
        get => importPath;
        set
        {
            if (string.Equals(importPath, value, StringComparison.Ordinal))
            {
                return;
            }

            importPath = value;
            RaisePropertyChanged();
        }
    }

    public string? StatusText
    {
        get => statusText;
        private set
        {
            if (string.Equals(statusText, value, StringComparison.Ordinal))
            {
                return;
            }

            statusText = value;
            RaisePropertyChanged();
        }
    }

    public bool CloseOnClickAway
    {
        get => closeOnClickAway;
        private set
        {
            if (closeOnClickAway == value)
            {
                return;
            }

            closeOnClickAway = value;
            RaisePropertyChanged();
        }
    }

    public ICloseController<string> CloseController { get; }

    private void Close()
    {
        CloseController?.Close(Content);
    }

    private void OnContentChanged(string newContent)
    {
        // A successful download sets Content to null, which also lands here; Download returns
        // early on empty content, so that change does nothing.
        if (!IsBusy)
        {
            DownloadCommand.Execute(null);
        }
    }

    private async Task Download()
    {
        // The rental covers the whole method, including the early return, and ends when the method
        // exits.
        using var latch = busyLatch.Rent();
        var data = Content;
        if (string.IsNullOrEmpty(data))
        {
            return;
        }
        
        try
        {
            // Any absolute URI counts as a share link, and the link is the share id.
            if (Uri.TryCreate(data, UriKind.Absolute, out var uri))
            {
                var share = await sharingService.Download(uri.ToString());
                // A share with null content becomes an empty config, which the emptiness check
                // below rejects.
                AuraTree = new AuraTreeConfig(share.Content.EmptyIfNull());
            }
            else
            {
                // Deserialization runs on a pool thread rather than on the caller's thread.
                AuraTree = await Task.Run(() => auraSerializer.DeserializeFromText(data));
            }

            // Either branch may yield a null or empty tree. Both are failures that reach the catch
            // below, where the message is wrapped a second time.
            if (AuraTree is null || AuraTree.IsEmpty)
            {
                throw new FormatException($"Config \"{data}\" is empty");
            }

            // Only the input text is cleared; AuraTree stays set for the preview and for Import.
            Content = null;
        }
        catch (Exception exception)
        {
            // The status echoes the raw input that failed, or a prompt when the input is blank.
            StatusText = string.IsNullOrWhiteSpace(data) ? "Paste Data here" : data;
            throw new FormatException($"Could not parse importing data: {exception.Message}", exception);
        }
    }

    private async Task Import()
    {
        using var latch = busyLatch.Rent();
        if (AuraTree is null)
        {
            // Import needs a tree left by a successful Download.
            throw new ArgumentNullException(nameof(AuraTree), @"Empty TreeConfig to import");
        }
        
        var importConfig = AuraTree;

        try
        {
            // Paths are changed in place on the held config. With ImportPath "Shared" and an aura
            // path "Timer", the result is "Shared\Timer" on Windows; a rooted aura path is kept
            // unchanged by Path.Combine.
            if (!string.IsNullOrEmpty(ImportPath))
            {
                foreach (var image in importConfig.Auras)
                {
                    image.Path = Path.Combine(ImportPath, image.Path);
                }
                
                foreach (var folder in importConfig.Folders)
                {
                    folder.Path = Path.Combine(ImportPath, folder.Path);
                }
            }
            Log.Info(() => Properties.Resources.ImportMessageBoxViewModel_ImportFromClipboard);
            var importResult = await workspace.ResolveConflictAsync(new AuraTreeSnapshot(importConfig), ConflictResolution.None);
        
            // After this point a repeated Import throws ArgumentNullException instead of importing
            // the same config again.
            AuraTree = null;
            Log.Info(() => "Successfully deserialized. Reloaded config has " + "aura".ToQuantity(importConfig.Auras.Count(), ShowQuantityAs.Numeric));
            
            // Task.Run unwraps the inner task, so items is the awaited result, which can then be
            // indexed.
            var items = await Task.Run(() => workspace.FindAurasAsync(new ImportOptions(importResult)));
            Log.Info(() => "Tree has " + "item".ToQuantity(items.Count, ShowQuantityAs.Numeric));

            if (items.Any())
            {
                // Only the first found item is selected.
                items[0].IsSelected = true;
            }

            CloseController?.Close(null); // just close
        }
        catch (Exception e)
        {
            // If the failure happens before AuraTree is cleared, the tree stays set and Import can
            // be run again.
            StatusText = e.Message;
            throw;
        }
    }
}
