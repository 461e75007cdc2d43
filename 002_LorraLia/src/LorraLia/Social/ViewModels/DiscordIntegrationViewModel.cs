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
using PoeShared.UI;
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
    private static readonly string DiscordLauncher;
    private static readonly TimeSpan ThrottlingPeriod;
    
    private readonly IConfigProvider<SocialDiscordConfig> config;
    private readonly MessageFeed messageService;

    public CommandWrapper OpenDiscordCommand { get; }

    public string AuthorName => config.ActualConfig.AuthorName;

    public ReadOnlyObservableCollection<RemoteTextMessage> Messages { get; }

    public ConnectionState? ConnectionState => messageService.ConnectionState;
    public int MemberCount => messageService.MemberCount;

    public bool HasNewMessages { get; private set; }

    public bool IsPopupOpen { get; private set; }

    private void WhenAnyValueChanged()
    {
        // Only ConnectionState is re-announced here; MemberCount raises its own change
        // notification in the feed.
        RaisePropertyChanged(nameof(ConnectionState));
    }

    private void HandleNewMessage()
    {
        HasNewMessages = true;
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
