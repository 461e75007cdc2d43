using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Grpc.Core;
using LorraLia.NetworkAuras.Actions.SendMessage;
using LorraLia.NetworkAuras.Services;
using LorraLia.NetworkAuras.Triggers.MessageReceived;
using LorraLia.Shared;
using PoeShared.Scaffolding;
using Xunit;

namespace LorraLia.Tests;

public class NetworkAurasTests
{
    [Fact]
    public void AuraFollowsActivationAndDeactivationTextOfItsChannelOnly()
    {
        var service = new FakeMessageService();
        var trigger = new MessageSubscriptionTrigger(service)
        {
            Properties = new MessageSubscriptionTriggerProperties { ChannelId = "raid", ActivationText = "go", DeactivationText = "stop" }
        };
        var aura = new ComplexAuraTrigger();
        aura.Edit(x => x.Add(trigger));

        service.SendMessage("other", "go");
        Assert.False(aura.IsActive);
        service.SendMessage("raid", "go");
        Assert.True(aura.IsActive);
        service.SendMessage("other", "stop");
        Assert.True(aura.IsActive);
        service.SendMessage("raid", "stop");
        Assert.False(aura.IsActive);
    }

    [Fact]
    public async Task SendMessageActionPostsItsTextToItsChannel()
    {
        var service = new FakeMessageService();
        var sent = service.SubscribeToChannel("raid").FirstAsync().ToTask();
        var action = new SendMessageAction(service)
        {
            Properties = new SendMessageActionProperties { ChannelId = "raid", Text = "go" }
        };

        action.Execute();

        Assert.Equal("go", (await sent.WaitAsync(TimeSpan.FromSeconds(5))).Content);
    }

    private sealed class FakeMessageService : IMessageService
    {
        private readonly Subject<(string ChannelId, TextMessage Message)> messages = new();

        public event PropertyChangedEventHandler PropertyChanged;

        public ChannelState? State => null;

        public IObservable<TextMessage> SubscribeToChannel(string channelId)
        {
            return messages.Where(x => x.ChannelId == channelId).Select(x => x.Message);
        }

        public Task SendMessage(string channelId, string message)
        {
            messages.OnNext((channelId, new TextMessage { Content = message }));
            return Task.CompletedTask;
        }
    }
}
