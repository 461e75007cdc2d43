using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using EyeHub;
using Grpc.Core;
using LorraLia.Loader.Hub;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Security;
using LorraLia.Loader.Shared.Services;
using LorraLia.Loader.Services;
using LorraLia.Loader.Sharing.Services;
using LorraLia.NetworkAuras.Actions.SendMessage;
using LorraLia.NetworkAuras.Services;
using LorraLia.NetworkAuras.Triggers.MessageReceived;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.Shared.Sharing.Services;
using LorraLia.UI.Sharing.Services;
using PoeShared;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Scaffolding.WPF;
using Unity;
using Xunit;

namespace LorraLia.Tests;

public sealed class LoaderHubTests : IDisposable
{
    private readonly HubStandIn hub = new();
    private readonly EyeHubClient client;
    private readonly EyeHubService hubService;
    private readonly LicensingService licensing;

    public LoaderHubTests()
    {
        hub.Start();
        var config = new TestConfigProvider<PlusLoaderConfig>(new PlusLoaderConfig
        {
            Username = "user",
            Password = "secret".ToSecuredString(),
            HubConnection = new HubConnectionInfo { Uri = hub.Uri, GrpcPort = hub.GrpcPort }
        });
        client = new EyeHubClient(config, Scheduler.Immediate);
        hubService = new EyeHubService(client, config, new JsonConfigSerializer(new PoeConfigMetadataReplacementService()), new CryptoTransformProcessor());
        licensing = new LicensingService(hubService, new TestConfigProvider<EyeSecurityConfig>(new EyeSecurityConfig()), config);
    }

    [Fact]
    public async Task SignInIsRefusedAndTheLoaderStaysUnlicensed()
    {
        await WaitUntil(() => hub.RefusedSignIns > 0);

        Assert.Null(licensing.ActiveLicense);
        Assert.Equal(0, licensing.AssemblyKeyByName.Count);
        Assert.Equal("user", licensing.Username);
        Assert.Throws<FormatException>(() => licensing.LoadLicense("<License><Customer><Name>user</Name></Customer><Signature>x</Signature></License>"));
    }

    [Fact]
    public async Task ShareRegistryUploadsAndDownloadsAnAuraThroughTheRegisteredHubProvider()
    {
        var registry = new ShareProviderRegistry();
        registry.Register(new NativeShareProvider(hubService, licensing));

        var uri = await registry.Update(new ShareInfo { Content = new IAuraProperties[] { new TestAura { Id = "aura-1", Version = 3 } } });
        var share = await registry.Download(registry.ToUri(uri.ToString()).ToString());

        var aura = Assert.Single(share.Content);
        Assert.Equal("aura-1", aura.Id);
        Assert.Equal(3, aura.Version);
    }

    [Fact]
    public async Task ActionOfOneAuraTurnsTheMessageTriggerOfAnotherThroughTheRelay()
    {
        var service = new MessageService(client);
        using var trigger = new MessageSubscriptionTrigger(service)
        {
            Properties = new MessageSubscriptionTriggerProperties { ChannelId = "raid", ActivationText = "go", DeactivationText = "stop" }
        };
        var aura = new ComplexAuraTrigger();
        aura.Edit(x => x.Add(trigger));
        void Send(string channelId, string text) => new SendMessageAction(service)
        {
            Properties = new SendMessageActionProperties { ChannelId = channelId, Text = text }
        }.Execute();

        // Sent again until the subscription has reached the hub.
        await WaitUntil(() => { Send("raid", "go"); return aura.IsActive; });
        Send("other", "stop");
        await Task.Delay(500);
        Assert.True(aura.IsActive);
        await WaitUntil(() => { Send("raid", "stop"); return !aura.IsActive; });
    }

    [Fact]
    public async Task ReportProblemCommandInTheStatusBarUploadsAReportThatTheHubKeeps()
    {
        using var start = new ProgramStart();
        var config = start.Container.Resolve<IConfigProvider<PlusLoaderConfig>>();
        config.Save(config.ActualConfig with { HubConnection = new HubConnectionInfo { Uri = hub.Uri, GrpcPort = hub.GrpcPort } });
        var statusBar = start.Container.Resolve<LorraLia.UI.MainWindow.Models.IMainWindowBlocksRepository>().StatusBarItems;

        await statusBar.OfType<LorraLia.UI.ErrorReporting.ErrorMonitorViewModel>().Single().ReportProblemCommand.ExecuteAsync(null);

        await WaitUntil(() => hub.Reports.Count == 1);
    }

    [Fact]
    public async Task ConnectionStatusShowsTheRefusedSignIn()
    {
        // The sign-in is refused before it reaches the licensing stand-in: the hardware id is read
        // through WMI (a Windows device) by names that are hidden strings, which decode nothing.
        using var start = new ProgramStart();
        var config = start.Container.Resolve<IConfigProvider<PlusLoaderConfig>>();
        config.Save(new PlusLoaderConfig { DataSource = new ModuleDescriptor { Uri = $"https://127.0.0.1:{hub.GrpcPort}" } });
        var titleBar = start.Container.Resolve<LorraLia.UI.MainWindow.Models.IMainWindowBlocksRepository>().TitleBarItems;
        var viewModel = Assert.Single(titleBar.OfType<HubConnectionStatusViewModel>());
        viewModel.Username = "user";
        viewModel.Password = "secret".ToSecuredString();

        var login = (CommandWrapper) viewModel.LoginCommand;
        await login.ExecuteAsync(null);

        Assert.NotNull(login.Error);
        Assert.Equal(config.ActualConfig.DataSource.Uri, viewModel.HubAddress);
        Assert.Equal(ConnectionState.Connected, viewModel.ConnectionState);
        Assert.Null(viewModel.LicensedUser);
        Assert.Null(config.ActualConfig.Username);
    }

    public void Dispose()
    {
        licensing.Dispose();
        hubService.Dispose();
        client.Dispose();
        hub.Dispose();
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }

    private sealed class TestAura : IAuraProperties
    {
        public string Id { get; set; }

        public int Version { get; set; }
    }

    internal sealed class TestConfigProvider<T> : IConfigProvider<T> where T : IPoeEyeConfig
    {
        private readonly BehaviorSubject<T> config;

        public TestConfigProvider(T config) => this.config = new BehaviorSubject<T>(config);

        public T ActualConfig => config.Value;

        public IObservable<TValue> ListenTo<TValue>(Expression<Func<T, TValue>> fieldToMonitor) => config.Select(fieldToMonitor.Compile()).DistinctUntilChanged();

        public void Save(T newConfig) => config.OnNext(newConfig);
    }
}
