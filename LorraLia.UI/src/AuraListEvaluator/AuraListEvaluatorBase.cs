/*
 * Shared base for aura list evaluators: derived classes supply the evaluator list and the state
 * descriptor, and the base exposes the descriptor as Properties and registers the list items for
 * disposal.
 */
using System.Collections.Generic;
using System.Reactive.Disposables;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraListEvaluator;

internal abstract class AuraListEvaluatorBase : DisposableReactiveObject, ICanSetContext, IAuraListEvaluator
{
    public abstract IObservableList<IAuraEvaluator> Evaluators { get; }

    protected abstract LorraLia.Shared.Modularity.AuraStateDescriptor CreateStateDescriptor();

    protected AuraListEvaluatorBase()
    {
        // A method is passed rather than the items, so the abstract Evaluators is read later,
        // after the derived constructor has set it; a null list yields null.
        AddDisposableResources(GetEvaluatorItems);
    }

    /// <summary>
    /// A new descriptor is built on every read.
    /// </summary>
    public LorraLia.Shared.Modularity.AuraStateDescriptor Properties => CreateStateDescriptor();

    public bool HasCyclicReferences
    {
        get => hasCyclicReferences;
        protected set => this.RaiseAndSetIfChanged(ref hasCyclicReferences, value);
    }

    public bool? IsActive => isActive;

    public IAuraContext Context => context;

    private IEnumerable<IAuraEvaluator> GetEvaluatorItems()
    {
        return Evaluators?.Items;
    }

    private bool hasCyclicReferences;
    private bool? isActive;
    private IAuraContext context;
}
