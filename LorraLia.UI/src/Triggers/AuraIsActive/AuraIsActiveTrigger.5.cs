/*
 * Makes a trigger whose value is true when the linked aura list has at least one aura and its
 * evaluator reports active. A static Binder keeps TriggerValue in step with LinkedAuras.Count and
 * LinkedAuras.IsActive, and each instance attaches to it once its evaluator is set. Loading builds
 * the evaluator properties from the stored evaluator properties, aura ids and Any/All mode. Saving
 * writes back only the evaluator properties.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using log4net;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Triggers.AuraIsActive
{
    [UsedImplicitly]
    internal sealed class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>,
        IHasLinkedAuras
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraIsActiveTrigger));
        private static readonly Binder<AuraIsActiveTrigger> Binder = new Binder<AuraIsActiveTrigger>();
        private readonly IAuraListStateEvaluator linkedAuras;

        static AuraIsActiveTrigger()
        {
            // The Count check keeps an empty list false even if IsActive is true; for example,
            // zero linked auras gives TriggerValue false.
            Binder.Bind(x => x.LinkedAuras.Count > 0 && x.LinkedAuras.IsActive).To(x => x.TriggerValue);
        }

        public AuraIsActiveTrigger(IAuraListStateEvaluator linkedAuras)
        {
            // Added to Anchors, so the evaluator is disposed together with the trigger.
            this.linkedAuras = linkedAuras.WithContext(this).AddTo(Anchors);
            this.RaisePropertiesWhen(this.linkedAuras);
            
            // Attached only after linkedAuras is assigned, because the binding expression reads
            // LinkedAuras.
            Binder.Attach(this).AddTo(Anchors);
        }

        public IAuraListStateEvaluator LinkedAuras => linkedAuras;

        public override string TriggerName { get; } = "Linked Aura Is Active";

        public override string TriggerDescription { get; } = "Performs a check if any or all of the linked Auras are active";

        protected override void VisitLoad(AuraIsActiveTriggerProperties properties)
        {
            base.VisitLoad(properties);
            // AuraIds and OperationMode from the stored properties go into building the evaluator
            // properties together with EvaluatorProperties.
            LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(
                properties.EvaluatorProperties,
                properties.AuraIds,
                ImmutableActivityOperation(properties.OperationMode));
        }

        protected override void VisitSave(AuraIsActiveTriggerProperties properties)
        {
            base.VisitSave(properties);
            properties.EvaluatorProperties = LinkedAuras.Properties;
        }

        /// <summary>
        /// Maps the trigger's Any/All mode onto the evaluator's mode; any other value throws
        /// ArgumentOutOfRangeException and aborts loading.
        /// </summary>
        private static AuraEvaluatorOperationMode ImmutableActivityOperation(AuraIsActiveOperationMode operationMode)
        {
            switch (operationMode)
            {
                case AuraIsActiveOperationMode.Any:
                    return AuraEvaluatorOperationMode.Any;
                case AuraIsActiveOperationMode.All:
                    return AuraEvaluatorOperationMode.All;
                default:
                    throw new ArgumentOutOfRangeException(nameof(operationMode), operationMode, null);
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Adds the linked aura ids to the base description, for logging.
            return $"{base.ToString()}, Linked Auras: {LinkedAuras.Auras.Select(x => x.Id).DumpToString()}";
        }
    }
}
