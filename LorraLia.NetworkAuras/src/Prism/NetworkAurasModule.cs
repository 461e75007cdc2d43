/*
 * Registers the network aura types with the Prism container. IMessageService maps to a single,
 * lazily created MessageService, which the trigger and the action receive through their
 * constructors. Each aura is paired with its editor. OnInitialized does nothing.
 */
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Prism.Ioc;
using Prism.Modularity;
using LorraLia.NetworkAuras.Actions.SendMessage;
using LorraLia.NetworkAuras.Services;
using LorraLia.NetworkAuras.Triggers.MessageReceived;

namespace LorraLia.NetworkAuras.Prism
{
    public sealed class NetworkAurasModule : DisposableReactiveObject, IDynamicModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterLazySingleton<IMessageService, MessageService>();

            containerRegistry.RegisterAura<MessageSubscriptionTrigger, MessageSubscriptionTriggerEditor>();
            containerRegistry.RegisterAura<SendMessageAction, SendMessageActionEditor>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
