// The product's own code (no file of the first commit holds it): a DynamicData source list that a
// view model owns and binds its read-only collections to.
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;

namespace LorraLia.Shared.Services;

public sealed class SourceListEx<T> : IDisposable
{
    private readonly SourceList<T> list = new();

    public IObservable<IChangeSet<T>> Connect() => list.Connect();

    public IReadOnlyList<T> Collection => list.Items.ToArray();

    public void Add(T item) => list.Add(item);

    public void Dispose() => list.Dispose();
}
