/*
 * Base for aura list evaluators: a derived class supplies the evaluator list and the state
 * descriptor, and each read of Properties builds a new descriptor through that override.
 */
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;

namespace LorraLia.UI.AuraListEvaluator;

internal abstract class AuraListEvaluatorBase : DisposableReactiveObject, ICanSetContext, IAuraListEvaluator
{
    public abstract IObservableList<IAuraEvaluator> Evaluators { get; }

    protected AuraListEvaluatorBase()
    {
        // The null-conditional means a null Evaluators list registers no items here.
        AddDisposableResources(() => Evaluators?.Items);
    }

    public AuraStateDescriptor Properties => CreateStateDescriptor();

    protected abstract AuraStateDescriptor CreateStateDescriptor();

    public bool HasCyclicReferences { get; }

    public bool? IsActive { get; protected set; }

    public IAuraContext Context { get; }
}
