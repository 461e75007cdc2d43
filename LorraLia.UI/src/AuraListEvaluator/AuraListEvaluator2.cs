/*
 * Wraps one cyclic aura evaluator as a one-item evaluator list for a single aura. The constructor
 * rejects an invalid state descriptor, builds the CyclicAuraEvaluator on the injected scheduler,
 * ties its lifetime to this object and publishes it as the only list item. When the evaluator's
 * ExpectedIsActive changes, a Properties change is raised, so listeners re-read the descriptor.
 */
using System;
using System.Reactive.Concurrency;
using DynamicData;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PropertyBinder;
using Unity;

namespace LorraLia.UI.AuraListEvaluator;

internal sealed class AuraListEvaluator2 : AuraListEvaluatorBase
  {
    private static readonly Binder<AuraListEvaluator2> binder;
    private readonly AuraStateDescriptor descriptor;
    private readonly ISourceListEx<IAuraEvaluator> evaluators;
    private readonly IFluentLog log;
    private readonly CyclicAuraEvaluator evaluator;

    public AuraListEvaluator2(
      IEyeAuraWorkspace workspace,
      AuraStateDescriptor auraStateDescriptor,
      [Dependency("Trggr")] IScheduler schedulerProvider)
    {
      evaluators = new SourceListEx<IAuraEvaluator>();
      descriptor = auraStateDescriptor;
      // The logger is built before the validity check, so its lines carry the aura id as a suffix.
      log = TypeExtensions.PrepareLogger(GetType(), null).WithSuffix(() => "AuraId: " + auraStateDescriptor.AuraId);
      if (!auraStateDescriptor.IsValid)
      {
        throw new ArgumentException($"Invalid aura state: {auraStateDescriptor}");
      }

      // The evaluator inherits this object's context and is disposed together with it through
      // Anchors.
      evaluator = new CyclicAuraEvaluator(Log, auraStateDescriptor, workspace, schedulerProvider).InheritContext(this).AddTo(Anchors);

      Evaluator.WhenAnyProperty(x => x.ExpectedIsActive)
        .Subscribe(_ => RaisePropertyChanged("Properties"))
        .AddTo(Anchors);
      evaluators.Add(Evaluator);
      binder.Attach(this).AddTo(Anchors);
    }

    private IFluentLog Log => log;

    public CyclicAuraEvaluator Evaluator => evaluator;

    public override IObservableList<IAuraEvaluator> Evaluators => evaluators;

    protected override AuraStateDescriptor CreateStateDescriptor()
    {
      // The result is the stored descriptor with only IsActive replaced by the evaluator's
      // expected state.
      return descriptor with {
        AuraId = descriptor.AuraId,
        IsActive = Evaluator.ExpectedIsActive
      };
    }

    public override string ToString() => $"{Evaluator}";
  }
