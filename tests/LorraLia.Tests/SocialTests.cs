using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Linq;
using System.Threading.Tasks;
using EyeHub;
using LorraLia.Loader.Hub;
using LorraLia.Loader.Prism;
using LorraLia.Social.Prism;
using LorraLia.Social.Services;
using LorraLia.Social.ViewModels;
using PoeShared.Modularity;
using Xunit;

namespace LorraLia.Tests;

public class SocialTests
{
    [Fact]
    public async Task PanelListsPostsNewestFirstAndFlagsThem()
    {
        using var hub = new HubStandIn();
        hub.Start();
        hub.Relay.PostToFeed("user", "older");
        await Task.Delay(100);
        hub.Relay.PostToFeed("user", "newer");
        var config = new PlusLoaderConfig { HubConnection = new HubConnectionInfo { Uri = hub.Uri, GrpcPort = hub.GrpcPort } };
        using var client = new EyeHubClient(new LoaderHubTests.TestConfigProvider<PlusLoaderConfig>(config), Scheduler.Immediate);
        using var feed = new RemoteChatService(client);
        using var viewModel = new DiscordIntegrationViewModel(new FakeConfig(), feed);

        // The feed takes the posts before it takes the member count.
        await LoaderHubTests.WaitUntil(() => viewModel.Messages.Count == 2 && viewModel.MemberCount == 1);
        Assert.Equal(new[] { "newer", "older" }, viewModel.Messages.Select(x => x.Content));
        Assert.True(viewModel.HasNewMessages);
        viewModel.IsPopupOpen = true;
        Assert.False(viewModel.HasNewMessages);
    }

    private sealed class FakeConfig : IConfigProvider<SocialDiscordConfig>
    {
        public SocialDiscordConfig ActualConfig { get; } = new();

        public IObservable<T> ListenTo<T>(System.Linq.Expressions.Expression<Func<SocialDiscordConfig, T>> fieldToMonitor) => Observable.Return(fieldToMonitor.Compile()(ActualConfig));

        public void Save(SocialDiscordConfig config) => throw new NotSupportedException();
    }
}
