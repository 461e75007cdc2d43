/*
 * Trigger that keeps its aura-list settings in a linked evaluator. On load, the base state is read
 * first, and then the evaluator properties are built from the saved evaluator settings, the legacy
 * aura id list and the legacy operation mode. On save, only the evaluator properties are written
 * back to the model.
 */
using System;
using System.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using LorraLia.Shared.State;
using log4net;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Triggers.AuraIsActive
{
    internal sealed class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuraIsActiveTrigger));
        private readonly IAuraListStateEvaluator linkedAuras;
        private readonly string triggerName;
        private readonly string triggerDescription;

        public IAuraListStateEvaluator LinkedAuras => linkedAuras;

        public override string TriggerName => triggerName;

        public override string TriggerDescription => triggerDescription;

        protected override void VisitLoad(AuraIsActiveTriggerProperties model)
        {
            base.VisitLoad(model);

            // ConvertOperationMode throws for any mode other than All or Any, so a model holding
            // another value fails to load here.
            LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(model.EvaluatorProperties, model.AuraIds, ConvertOperationMode(model.OperationMode));
        }

        protected override void VisitSave(AuraIsActiveTriggerProperties model)
        {
            base.VisitSave(model);
            // The legacy AuraIds and OperationMode fields are not written back here.
            model.EvaluatorProperties = LinkedAuras.Properties;
        }

        private static AuraEvaluatorOperationMode ConvertOperationMode(AuraIsActiveOperationMode convertFrom)
        {
            // Maps the trigger's legacy All and Any values to the evaluator's All and Any; any
            // other value throws ArgumentOutOfRangeException.
            return convertFrom switch
            {
                AuraIsActiveOperationMode.All => AuraEvaluatorOperationMode.All,
                AuraIsActiveOperationMode.Any => AuraEvaluatorOperationMode.Any,
                _ => throw new ArgumentOutOfRangeException(nameof(convertFrom), convertFrom, "Cannot convert AuraIsActiveOperationMode value")
            };
        }

        public override string ToString()
        {
            // Appends the ids of the evaluator's current auras to the base description.
            return base.ToString() + $", AuraIds: {LinkedAuras.Auras.Select(x => x.Id).DumpToString()})";
        }

        private void SetTriggerState(bool state)
        {
            TriggerValue = state;
        }
    }
}
