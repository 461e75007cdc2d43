/*
 * Trigger whose value follows whether its linked auras are active. It hands the evaluation to an
 * IAuraListStateEvaluator and copies the result into TriggerValue through a shared static binder.
 * Loading turns stored settings, including a legacy list of aura ids, into evaluator properties,
 * and saving writes the evaluator properties back.
 */
using System;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Triggers.AuraIsActive
{
    internal sealed partial class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>, IHasLinkedAuras
    {
        private static readonly Binder<AuraIsActiveTrigger> Binder = new Binder<AuraIsActiveTrigger>();

        static AuraIsActiveTrigger()
        {
            // With no linked auras the trigger stays false, even though DefaultIsActive is set to
            // true in the constructor.
            Binder.Bind(x => x.LinkedAuras.Count > 0 && x.LinkedAuras.IsActive).To(x => x.TriggerValue);
        }

        public AuraIsActiveTrigger(
            [NotNull] IAuraListStateEvaluator linkedAuras)
        {
            // Adding the evaluator to Anchors ties its lifetime to this trigger.
            LinkedAuras = linkedAuras.InheritContext(this).AddTo(Anchors);
            LinkedAuras.AllowSelfLink = false;
            LinkedAuras.DefaultIsActive = true;

            RaisePropertiesWhen(linkedAuras);
            
            // The binder is attached only after LinkedAuras is assigned, because the bound
            // expression dereferences it.
            Binder.Attach(this).AddTo(Anchors);
        }

        public IAuraListStateEvaluator LinkedAuras { get; }

        public override string TriggerName { get; } = "Aura";

        public override string TriggerDescription { get; } = "Triggers on another aura";

        protected override void VisitLoad(AuraIsActiveTriggerProperties model)
        {
            base.VisitLoad(model);
            // The legacy AuraIds and OperationMode are folded into the evaluator properties here,
            // while VisitSave sets only EvaluatorProperties.
            LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(model.EvaluatorProperties, model.AuraIds, ConvertOperationMode(model.OperationMode));
        }

        protected override void VisitSave(AuraIsActiveTriggerProperties model)
        {
            base.VisitSave(model);
            model.EvaluatorProperties = LinkedAuras.Properties;
        }

        protected override TimeSpan CalculateTriggerValueChangeDelay()
        {
            // When the linked auras reference each other in a cycle, value changes are delayed by
            // 10 ms instead of the base delay.
            return LinkedAuras?.HasCyclicReferences == true ? TimeSpan.FromMilliseconds(10) : base.CalculateTriggerValueChangeDelay();
        }
    }
}
