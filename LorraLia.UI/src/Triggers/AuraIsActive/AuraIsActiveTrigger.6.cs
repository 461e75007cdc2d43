/*
 * A trigger whose state follows a list of linked auras, checked in Any or All mode. Loading builds
 * the evaluator properties from the stored ones, plus the aura ids and operation mode kept in the
 * older format. Saving writes back only the evaluator properties.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;
using log4net;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(AuraIsActiveTrigger));
    /// <summary>
    /// The evaluator whose properties are filled on load, written back on save and whose aura ids
    /// ToString lists.
    /// </summary>
    public IAuraListStateEvaluator LinkedAuras { get; }

    public override string TriggerName { get; } = "Aura Is Active";

    public override string TriggerDescription { get; } = "Transitions to active state when any/all listed auras are in active state at the moment";

    protected override void VisitLoad(AuraIsActiveTriggerProperties model)
    {
        base.VisitLoad(model);

        // The operation mode is converted before the call, so an unknown mode stops the load with
        // an exception.
        LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(model.EvaluatorProperties, model.AuraIds, ConvertMode(model.OperationMode));
    }
    
    [SuppressMessage("Globalization", "CA1307:Specify StringComparison for clarity", Justification = "<Pending>")]
    protected override void VisitSave(AuraIsActiveTriggerProperties model)
    {
        base.VisitSave(model);

        model.EvaluatorProperties = LinkedAuras.Properties;
    }

    /// <summary>
    /// Maps Any to Any and All to All; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    private static AuraEvaluatorOperationMode ConvertMode(AuraIsActiveOperationMode mode)
    {
        return mode switch
        {
            AuraIsActiveOperationMode.Any => AuraEvaluatorOperationMode.Any,
            AuraIsActiveOperationMode.All => AuraEvaluatorOperationMode.All,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
    }

    public override string ToString()
    {
        // Appends the ids of the linked auras in the evaluator's current order.
        return $"{base.ToString()}, auras: [{LinkedAuras.Auras.Select(x => x.Id).DumpToString()}]";
    }
    
    private void SetTriggerValue(bool value) => TriggerValue = value;
}
