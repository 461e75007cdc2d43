using System;
using System.Reactive.Linq;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Shared;

/// <summary>
/// Base of triggers. A trigger sets TriggerValue; IsActive follows it once
/// CalculateTriggerValueChangeDelay has passed (at once by default), and a newer value within
/// that delay replaces the pending one.
/// </summary>
public abstract class AuraTriggerBase<TProperties> : AuraModelBase<TProperties>, IAuraTrigger
    where TProperties : class, IAuraTriggerProperties, new()
{
    private bool triggerValue;
    private bool isActive;

    protected AuraTriggerBase()
    {
        this.WhenAnyValue(x => x.TriggerValue)
            .Select(x =>
            {
                var delay = CalculateTriggerValueChangeDelay();
                return delay > TimeSpan.Zero ? Observable.Return(x).Delay(delay) : Observable.Return(x);
            })
            .Switch()
            .Subscribe(x => IsActive = x)
            .AddTo(Anchors);
    }

    public abstract string TriggerName { get; }

    public abstract string TriggerDescription { get; }

    public bool TriggerValue
    {
        get => triggerValue;
        set => this.RaiseAndSetIfChanged(ref triggerValue, value);
    }

    public bool IsActive
    {
        get => isActive;
        private set => this.RaiseAndSetIfChanged(ref isActive, value);
    }

    protected virtual TimeSpan CalculateTriggerValueChangeDelay()
    {
        return TimeSpan.Zero;
    }
}
