/*
 * Sends the configured Text to the channel named by ChannelId through the shared message service.
 * The send runs on a background task and holds the required privilege while it runs. If the source
 * aura has asked to cancel, the action pushes back the source's execution deadline instead of
 * sending. VisitSave and VisitLoad copy both settings to and from the serializable properties
 * object.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PoeShared.Logging;
using LorraLia.Shared;
using LorraLia.NetworkAuras.Services;

namespace LorraLia.NetworkAuras.Actions.SendMessage;

[UsedImplicitly]
public sealed class SendMessageAction : AuraActionBase<SendMessageActionProperties>
{
    private readonly IMessageService messageService;

    public SendMessageAction(IMessageService messageService)
    {
        this.messageService = messageService;
    }

    public override string ActionName => "Network: Chat";

    public override string ActionDescription => "Sends message to a PoE chat";

    [AuraProperty] public string Text { get; set; }

    [AuraProperty] public string ChannelId { get; set; }

    protected override void ExecuteInternal()
    {
        // Fire-and-forget: ExecuteInternal returns before the send finishes, so errors can only be
        // logged inside the task.
        _ = Task.Run(async () =>
        {
            // The release is set up before AddPrivilege, so the privilege is removed on every
            // exit, including the early return and a failed send.
            using var _ = Disposable.Create(() => RemovePrivilege(OwnedPrivilege.Required));
            AddPrivilege(OwnedPrivilege.Required);
            try
            {
                if (Source.IsCancellationRequested)
                {
                    Log.Debug($@"Cancel requested for {this}, cancelling... ({Source.PostponePeriodSeconds}s)");
                    // Example: with PostponePeriodSeconds of 5, a deadline of 12:00:00 becomes
                    // 12:00:05.
                    Source.CanExecuteUntilUtc = Source.CanExecuteUntilUtc.Add(TimeSpan.FromSeconds(Source.PostponePeriodSeconds));
                    return;
                }

                await messageService.SendMessage(ChannelId, Text);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to execute action {this}", ex);
            }
        });
    }

    protected override void VisitSave(SendMessageActionProperties source)
    {
        source.Text = Text;
        source.ChannelId = ChannelId;
        base.VisitSave(source);
    }

    protected override void VisitLoad(SendMessageActionProperties source)
    {
        Text = source.Text;
        ChannelId = source.ChannelId;
        base.VisitLoad(source);
    }
}
