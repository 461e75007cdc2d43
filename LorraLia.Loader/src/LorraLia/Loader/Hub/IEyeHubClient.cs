/*
 * Declares the hub client contract: a channel state that raises property-change notifications,
 * observable streams of Discord message updates and of channel text messages, and an asynchronous
 * send that yields a text message.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security;
using System.Threading.Tasks;
using DynamicData;
using log4net;
using PoeShared.Scaffolding;
using Unity;
using LorraLia.Loader.Prism;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Prism;
using LorraLia.Loader.Shared.Scaffolding;
using Grpc.Core;
using Newtonsoft.Json;
using SharedProperty = LorraLia.Shared.IAuraProperties;

namespace LorraLia.Loader.Hub
{
    public interface IEyeHubClient : INotifyPropertyChanged
    {
        ChannelState State { get; }

        IObservable<MessagesUpdate> SubscribeToDiscordMessages();
        IObservable<TextMessage> SubscribeToChannel(ChannelSubscriptionRequest request);
        Task<TextMessage> SendMessageToChannel(ChannelMessage message);
    }
}
