using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.Shared;

/// <summary>
/// The triggers of an aura and their combined state: with Condition All every trigger must be
/// active, with Any at least one, with None none, with NotAll at least one must be inactive. An
/// aura without triggers, or with another condition, is not active.
/// </summary>
public sealed class ComplexAuraTrigger : DisposableReactiveObject, IComplexAuraTrigger
{
    private readonly SourceList<IAuraTrigger> triggers = new SourceList<IAuraTrigger>();
    private AuraEvaluatorConditionType condition;
    private bool isActive;

    public ComplexAuraTrigger()
    {
        triggers.AddTo(Anchors);
        triggers.CountChanged.Subscribe(_ => RaisePropertyChanged(nameof(Count))).AddTo(Anchors);
        triggers.Connect()
            .AutoRefresh(x => x.IsActive)
            .ToCollection()
            .CombineLatest(this.WhenAnyValue(x => x.Condition), Evaluate)
            .Subscribe(x => IsActive = x)
            .AddTo(Anchors);
    }

    public AuraEvaluatorConditionType Condition
    {
        get => condition;
        set => this.RaiseAndSetIfChanged(ref condition, value);
    }

    public bool IsActive
    {
        get => isActive;
        private set => this.RaiseAndSetIfChanged(ref isActive, value);
    }

    public int Count => triggers.Count;

    public IReadOnlyList<IAuraTrigger> Items => triggers.Items;

    public IObservable<int> CountChanged => triggers.CountChanged;

    public IObservable<IChangeSet<IAuraTrigger>> Connect(Func<IAuraTrigger, bool> predicate = null)
    {
        return triggers.Connect(predicate);
    }

    public IObservable<IChangeSet<IAuraTrigger>> Preview(Func<IAuraTrigger, bool> predicate = null)
    {
        return triggers.Preview(predicate);
    }

    public void Edit(Action<IExtendedList<IAuraTrigger>> updateAction)
    {
        triggers.Edit(updateAction);
    }

    private static bool Evaluate(IReadOnlyCollection<IAuraTrigger> items, AuraEvaluatorConditionType condition)
    {
        if (items.Count <= 0)
        {
            return false;
        }

        return condition switch
        {
            AuraEvaluatorConditionType.All => items.All(x => x.IsActive),
            AuraEvaluatorConditionType.Any => items.Any(x => x.IsActive),
            AuraEvaluatorConditionType.None => items.All(x => !x.IsActive),
            AuraEvaluatorConditionType.NotAll => items.Any(x => !x.IsActive),
            _ => false
        };
    }
}
