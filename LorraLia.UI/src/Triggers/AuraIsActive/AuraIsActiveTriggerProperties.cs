/*
 * Saved settings of the aura-is-active trigger, where links live in EvaluatorProperties and the
 * two obsolete fields are still read when the trigger loads.
 */
using System;
using System.Collections.Generic;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using Newtonsoft.Json;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed class AuraIsActiveTriggerProperties : AuraTriggerPropertiesBase, IHasLinkedAuraIds
{
    [Obsolete("Replaced with EvaluatorProperties")]
    public string[] AuraIds { get; set; }

    [Obsolete("Replaced with EvaluatorProperties")]
    public AuraIsActiveOperationMode OperationMode { get; set; }

    public AuraEvaluatorProperties EvaluatorProperties { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps these views, which are derived from EvaluatorProperties, out of the saved
    /// data.
    /// </summary>
    [JsonIgnore] 
    public IReadOnlySet<string> LinkedAuraIds => EvaluatorProperties.LinkedAuraIds;
        
    [JsonIgnore] 
    public IReadOnlySet<string> LinkedFolderIds => EvaluatorProperties.LinkedFolderIds;

    public void ReplaceId(string previousId, string newId)
    {
        // If EvaluatorProperties has been set to null, the replacement is skipped.
        EvaluatorProperties?.ReplaceId(previousId, newId);
    }

    public override int Version { get; set; } = 1;
}
