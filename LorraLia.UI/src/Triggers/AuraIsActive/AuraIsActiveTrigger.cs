/*
 * Computes a trigger value from whether a set of linked auras is active. A static binder sets
 * TriggerValue to true only when at least one aura is linked and the evaluator reports active. The
 * constructor sets up the injected evaluator so it cannot link to itself and is active by default,
 * and then attaches the binder. Loading builds the evaluator settings from current and obsolete
 * saved fields, while saving writes back only the current ones.
 */
using System;
using System.Windows;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using PoeShared.Scaffolding;
using PropertyBinder;
using PropertyTools.DataAnnotations;
using ReactiveUI;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed partial class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>, IHasLinkedAuras
{
    private static readonly Binder<AuraIsActiveTrigger> Binder = new();

    static AuraIsActiveTrigger()
    {
        // The Count check makes the value false while nothing is linked, whatever IsActive reports
        // in that case.
        Binder.Bind(x => x.LinkedAuras.Count > 0 && x.LinkedAuras.IsActive).To(x => x.TriggerValue);
    }

    private readonly string triggerName = "Aura is active";
    private readonly string triggerDescription = "Can be used to evaluate if a certain set of auras is active, can accept other active conditions as parameters";

    public AuraIsActiveTrigger(IAuraListStateEvaluator linkedAuras)
    {
        LinkedAuras = linkedAuras.InheritContext(this).AddTo(Anchors);
        LinkedAuras.AllowSelfLink = false;
        LinkedAuras.DefaultIsActive = true;
        RaisePropertiesWhen<AuraEvaluatorProperties>(linkedAuras);
            
        // LinkedAuras must already be assigned here, because the bound expression reads it.
        Binder.Attach(this).AddTo(Anchors);
    }

    public IAuraListStateEvaluator LinkedAuras { get; }
        
    public override string TriggerName => triggerName;

    public override string TriggerDescription => triggerDescription;

    protected override void VisitLoad(AuraIsActiveTriggerProperties data)
    {
        base.VisitLoad(data);
        // Older saves may still carry AuraIds and OperationMode, so both are merged with
        // EvaluatorProperties to form the evaluator's settings.
        LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(data.EvaluatorProperties, data.AuraIds, ConvertOperationMode(data.OperationMode));
    }

    protected override void VisitSave(AuraIsActiveTriggerProperties data)
    {
        base.VisitSave(data);
        data.EvaluatorProperties = LinkedAuras.Properties;
    }
        
    protected override TimeSpan CalculateTriggerValueChangeDelay()
    {
        // Cyclic links get a short fixed 10 ms delay, and every other case uses the base delay.
        if (LinkedAuras?.HasCyclicReferences == true)
        {
            return TimeSpan.FromMilliseconds(10);
        }
            
        return base.CalculateTriggerValueChangeDelay();
    }
}
