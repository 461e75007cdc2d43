/*
 * Trigger that passes while a set of linked auras is active, as judged by an aura list evaluator.
 * A static binder computes TriggerValue from the evaluator, and the constructor configures the
 * evaluator and attaches the binder. Load and save map between the stored trigger properties and
 * the evaluator's properties, converting legacy aura id lists on load.
 */
using System;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;
using PropertyBinder;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed partial class AuraIsActiveTrigger : AuraTriggerBase<AuraIsActiveTriggerProperties>, IHasLinkedAuras
{
    /// <summary>
    /// Shared by all instances: the rule is registered once in the static constructor, and each
    /// instance attaches in its own constructor.
    /// </summary>
    private static readonly Binder<AuraIsActiveTrigger> Binder = new Binder<AuraIsActiveTrigger>();
    private readonly IAuraListStateEvaluator linkedAuras;

    static AuraIsActiveTrigger()
    {
        // An empty link list yields false even though DefaultIsActive is true, so nothing linked
        // means the trigger does not pass.
        Binder.Bind(x => x.LinkedAuras.Count > 0 && x.LinkedAuras.IsActive).To(x => x.TriggerValue);
    }

    public AuraIsActiveTrigger(IAuraListStateEvaluator linkedAuras)
    {
        // Added to Anchors so the evaluator is released together with the trigger.
        this.linkedAuras = linkedAuras.InheritContext(this).AddTo(Anchors);
        // Self-linking is turned off so the trigger cannot depend on its own aura.
        LinkedAuras.AllowSelfLink = false;
        LinkedAuras.DefaultIsActive = true;
        this.RaisePropertiesWhen<AuraEvaluatorProperties>(linkedAuras);
        Binder.Attach(this).AddTo(Anchors);
    }

    public IAuraListStateEvaluator LinkedAuras => linkedAuras;
    
    private readonly string triggerName = "Aura is Active";
    public override string TriggerName => triggerName;
    
    private readonly string triggerDescription = "This trigger will pass if specified Aura is active - its position on the screen overlaps with Process Window bounds (or there are no Process Watchers specified)";
    public override string TriggerDescription => triggerDescription;

    protected override void VisitLoad(AuraIsActiveTriggerProperties properties)
    {
        base.VisitLoad(properties);

        // FromObsoleteAuraIds combines the evaluator properties with the legacy AuraIds list,
        // passing true only for the Any operation mode.
        LinkedAuras.Properties = AuraEvaluatorProperties.FromObsoleteAuraIds(
            properties.EvaluatorProperties,
            properties.AuraIds,
            IsAnyMode(properties.OperationMode));
    }

    protected override void VisitSave(AuraIsActiveTriggerProperties properties)
    {
        base.VisitSave(properties);
        // This override writes only EvaluatorProperties; it does not write AuraIds or
        // OperationMode back.
        properties.EvaluatorProperties = LinkedAuras.Properties;
    }

    protected override TimeSpan CalculateTriggerValueChangeDelay()
    {
        // When the linked auras reference each other in a cycle, value changes are delayed a fixed
        // 10 ms; otherwise the base delay applies.
        return LinkedAuras?.HasCyclicReferences == true
            ? TimeSpan.FromMilliseconds(10)
            : base.CalculateTriggerValueChangeDelay();
    }

    private static bool IsAnyMode(AuraIsActiveOperationMode mode) => mode == AuraIsActiveOperationMode.Any;
}
