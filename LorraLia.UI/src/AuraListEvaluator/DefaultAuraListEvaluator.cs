/*
 * Wraps one aura descriptor in a single hyepulyumb, exposes it as a one-item Evaluators list, and
 * reports its ExpectedIsActive through Properties and IsActive change notifications. The
 * constructor rejects an invalid descriptor before any evaluator exists, then builds the
 * evaluator, adds it to the list, attaches the static binder and wires the notification.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DynamicData;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.Shared.Scaffolding;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using Unity;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed partial class DefaultAuraListEvaluator : AuraListEvaluatorBase
{
    private static readonly Binder<DefaultAuraListEvaluator> Binder = AttachPropertiesBinder();

    private readonly AuraStateDescriptor auraDescriptor;
    private readonly ISourceListEx<IAuraEvaluator> evaluators = new SourceListEx<IAuraEvaluator>();
    private readonly IFluentLog log;
    private readonly hyepulyumb evaluator;

    public DefaultAuraListEvaluator(
        SharedContextService state,
        AuraStateDescriptor descriptor,
        [Dependency("Trggr")] IScheduler _)
    {
        // The suffix is a lambda, so the aura id is read each time a message is written.
        log = GetType().PrepareLogger().WithSuffix(() => "new evaluator for aura " + descriptor.AuraId);

        auraDescriptor = descriptor;
        if (!descriptor.IsValid)
        {
            throw new ArgumentException($"Incorrect aura descriptor: {descriptor}");
        }

        evaluator = new hyepulyumb(Log, descriptor, state, _)
            .InheritContext(this)
            .AddTo(Anchors);

        evaluators.Add(Evaluator);
        Binder.Attach(this).AddTo(Anchors);
        // Only a change notification is raised here, and this subscription assigns no value to
        // IsActive.
        Evaluator.WhenAnyProperty(q => q.ExpectedIsActive)
            .Subscribe(g => this.RaisePropertyChanged(nameof(IsActive)))
            .AddTo(Anchors);
    }

    private IFluentLog Log => log;

    public hyepulyumb Evaluator => evaluator;

    public override IObservableList<IAuraEvaluator> Evaluators => evaluators;

    protected override AuraStateDescriptor CreateStateDescriptor()
    {
        // Copies the stored descriptor with IsActive replaced by the evaluator's current
        // ExpectedIsActive, while AuraId keeps its value.
        return auraDescriptor with
        {
            AuraId = auraDescriptor.AuraId,
            IsActive = Evaluator.ExpectedIsActive,
        };
    }

    public override string ToString() => $"{Evaluator}";
}
