using System;
using System.Threading.Tasks;
using LorraLia.Loader.Hub;
using LorraLia.Loader.Shared.Api;
using PoeShared.Scaffolding;

namespace LorraLia.NetworkAuras.Services
{
    /// <summary>
    /// Reaches the hub's channel relay through the loader's hub client.
    /// </summary>
    internal sealed partial class MessageService
    {
        private readonly IEyeHubClient hubClient;

        public MessageService(IEyeHubClient hubClient)
        {
            this.hubClient = hubClient;
        }

        private IObservable<TextMessage> ListenToChannel(string channelId)
        {
            return hubClient.SubscribeToChannel(new ChannelSubscriptionRequest { ChannelId = channelId });
        }

        private Task PublishMessage(string channelId, string message)
        {
            return hubClient.SendMessageToChannel(new ChannelMessage { ChannelId = channelId, Content = message });
        }
    }
}
