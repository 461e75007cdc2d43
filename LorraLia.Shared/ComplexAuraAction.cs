using System;
using System.Collections.Generic;
using DynamicData;
using PoeShared.Scaffolding;

namespace LorraLia.Shared;

/// <summary>
/// One group of an aura's actions; Execute runs each of them in list order.
/// </summary>
public sealed class ComplexAuraAction : DisposableReactiveObject, IComplexAuraAction
{
    private readonly SourceList<IAuraAction> actions = new SourceList<IAuraAction>();

    public ComplexAuraAction()
    {
        actions.AddTo(Anchors);
        actions.CountChanged.Subscribe(_ => RaisePropertyChanged(nameof(Count))).AddTo(Anchors);
    }

    public int Count => actions.Count;

    public IReadOnlyList<IAuraAction> Items => actions.Items;

    public IObservable<int> CountChanged => actions.CountChanged;

    public IObservable<IChangeSet<IAuraAction>> Connect(Func<IAuraAction, bool> predicate = null)
    {
        return actions.Connect(predicate);
    }

    public IObservable<IChangeSet<IAuraAction>> Preview(Func<IAuraAction, bool> predicate = null)
    {
        return actions.Preview(predicate);
    }

    public void Edit(Action<IExtendedList<IAuraAction>> updateAction)
    {
        actions.Edit(updateAction);
    }

    public void Execute()
    {
        foreach (var action in actions.Items)
        {
            action.Execute();
        }
    }
}
