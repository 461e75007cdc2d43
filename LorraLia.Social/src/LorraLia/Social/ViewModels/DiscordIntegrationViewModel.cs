using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using LorraLia.Loader.Shared.Api;
using LorraLia.Social.Prism;
using LorraLia.Social.Services;
using Markdig;
using Markdig.Wpf;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using ReactiveUI;
using Unity;

namespace LorraLia.Social.ViewModels;

internal sealed class DiscordIntegrationViewModel : DisposableReactiveObject
{
    /// <summary>
    /// Shared pipeline for rendering post text; emoji shortcodes are converted but smileys are not,
    /// and only "\n" is emitted as the line break.
    /// </summary>
    public static readonly MarkdownPipeline DefaultPipeline = new MarkdownPipelineBuilder()
        .UseEmphasisExtras()
        .UseEmojiAndSmiley(false)
        .ConfigureNewLine("\n")
        .UsePipeTables()
        .UseListExtras()
        .UseSmartyPants()
        .UseTaskLists()
        .UseGridTables()
        .Build();

    private static readonly IFluentLog Log = typeof(DiscordIntegrationViewModel).PrepareLogger();
    private static readonly string DiscordLauncher = "explorer.exe";
    private static readonly TimeSpan ThrottlingPeriod = TimeSpan.FromMilliseconds(250);
    
    private readonly IConfigProvider<SocialDiscordConfig> config;
    private readonly RemoteChatService messageService;
    private bool isPopupOpen;

    public DiscordIntegrationViewModel(IConfigProvider<SocialDiscordConfig> config, RemoteChatService messageService)
    {
        this.config = config;
        this.messageService = messageService;
        OpenDiscordCommand = CommandWrapper.Create(OpenDiscord);

        // Newest post first; every batch that adds posts raises the new-message flag.
        messageService.Messages
            .ToObservableChangeSet()
            .Sort(SortExpressionComparer<RemoteTextMessage>.Descending(x => x.Timestamp))
            .Bind(out var messages)
            .Where(x => x.Adds > 0)
            .Subscribe(_ => HandleNewMessage())
            .AddTo(Anchors);
        Messages = messages;

        messageService.WhenAnyValue(x => x.ConnectionState, x => x.MemberCount)
            .Throttle(ThrottlingPeriod)
            .Subscribe(_ => WhenAnyValueChanged())
            .AddTo(Anchors);

        this.WhenAnyValue(x => x.IsPopupOpen)
            .Where(CanHandlePopup)
            .Subscribe(_ => HandlePopupState())
            .AddTo(Anchors);
    }

    public CommandWrapper OpenDiscordCommand { get; }

    public string AuthorName => config.ActualConfig.AuthorName;

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }

    public ConnectionState? ConnectionState => messageService.ConnectionState;
    public int MemberCount => messageService.MemberCount;

    public bool HasNewMessages { get; private set; }

    public bool IsPopupOpen
    {
        get => isPopupOpen;
        set => this.RaiseAndSetIfChanged(ref isPopupOpen, value);
    }

    private void WhenAnyValueChanged()
    {
        // Both are read through from the feed, so its changes are re-announced here.
        RaisePropertyChanged(nameof(ConnectionState));
        RaisePropertyChanged(nameof(MemberCount));
    }

    private void HandleNewMessage()
    {
        HasNewMessages = true;
        RaisePropertyChanged(nameof(HasNewMessages));
    }

    private bool CanHandlePopup(bool popupState)
    {
        // Only an opening popup with unread posts needs handling; closing it, or opening it with
        // nothing unread, leaves the flag as it is.
        return popupState && HasNewMessages;
    }

    private void HandlePopupState()
    {
        // Opening the popup marks every post as read.
        HasNewMessages = false;
        RaisePropertyChanged(nameof(HasNewMessages));
    }

    private async void OpenDiscord()
    {
        // Throwing inside an async void method reaches the synchronization context instead of a
        // caller, so an empty link surfaces as an unhandled error rather than a failed command.
        if (string.IsNullOrEmpty(config.ActualConfig.InviteLink))
        {
            throw new ArgumentException("Discord invite link is not configured");
        }

        Log.Debug(() => $"Opening Discord invite link: {config.ActualConfig.InviteLink}");
        // The launcher is started with the invite link as its argument, and the method stays
        // pending until that process exits.
        await Process.Start(DiscordLauncher, config.ActualConfig.InviteLink).WaitForExitAsync();
    }
}
