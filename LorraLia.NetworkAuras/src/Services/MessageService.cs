/*
 * Lets triggers watch a channel's messages as an observable and lets actions publish text to a
 * channel. MessageService passes SubscribeToChannel to ListenToChannel and SendMessage to
 * PublishMessage unchanged. It derives from DisposableReactiveObject, which lets it meet the
 * INotifyPropertyChanged requirement of the interface.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using PoeShared.Scaffolding;
using System.Reactive.Subjects;
using LorraLia.NetworkAuras.Triggers.MessageReceived;
using PoeShared.Prism;
using PoeShared.Native;

namespace LorraLia.NetworkAuras.Services
{
    public interface IMessageService : INotifyPropertyChanged
    {
        IObservable<TextMessage> SubscribeToChannel(string channelId);

        Task SendMessage(string channelId, string message);

        ChannelState? State { get; }
    }

    internal sealed partial class MessageService : DisposableReactiveObject, IMessageService
    {
        public ChannelState? State { get; }

        public IObservable<TextMessage> SubscribeToChannel(string channelId)
        {
            return ListenToChannel(channelId);
        }

        public async Task SendMessage(string channelId, string message)
        {
            await PublishMessage(channelId, message);
        }
    }
}
