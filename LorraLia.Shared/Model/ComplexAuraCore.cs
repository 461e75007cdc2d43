using System;
using System.Collections.Generic;
using DynamicData;
using PoeShared.Scaffolding;

namespace LorraLia.Shared.Model;

/// <summary>
/// The cores of an aura, in list order.
/// </summary>
public sealed class ComplexAuraCore : DisposableReactiveObject, IComplexAuraCore
{
    private readonly SourceList<IAuraCore> cores = new SourceList<IAuraCore>();

    public ComplexAuraCore()
    {
        cores.AddTo(Anchors);
        cores.CountChanged.Subscribe(_ => RaisePropertyChanged(nameof(Count))).AddTo(Anchors);
    }

    public int Count => cores.Count;

    public IReadOnlyList<IAuraCore> Items => cores.Items;

    public IObservable<int> CountChanged => cores.CountChanged;

    public IObservable<IChangeSet<IAuraCore>> Connect(Func<IAuraCore, bool> predicate = null)
    {
        return cores.Connect(predicate);
    }

    public IObservable<IChangeSet<IAuraCore>> Preview(Func<IAuraCore, bool> predicate = null)
    {
        return cores.Preview(predicate);
    }

    public void Edit(Action<IExtendedList<IAuraCore>> updateAction)
    {
        cores.Edit(updateAction);
    }
}
