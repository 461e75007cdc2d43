/*
 * Editor for the aura-is-active trigger that holds a list selector and points it at the link
 * evaluator of the trigger in Source each time Source changes.
 */
using LorraLia.Shared;
using System;
using LorraLia.Shared.ViewModels;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Core.ViewModels;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.UI.Triggers.AuraIsActive;

internal sealed class AuraIsActiveTriggerEditor : AuraPropertiesEditorBase<AuraIsActiveTrigger>
{
    public AuraIsActiveTriggerEditor(AuraListSelectorViewModel auraListSelector)
    {
        AuraListSelector = auraListSelector.AddTo(Anchors);
        // The selector edits the links of the trigger being edited, seen from the aura that holds it.
        this.WhenAnyValue(x => x.Source)
            .Subscribe(x =>
            {
                // A null Source, or an evaluator that is not an AuraListStateEvaluator, leaves the
                // context null, and a null Source also clears the items and disallows
                // self-linking.
                auraListSelector.Context = (x?.LinkedAuras as AuraListStateEvaluator)?.Context;
                auraListSelector.AllowSelfLink = x?.LinkedAuras.AllowSelfLink ?? false;
                auraListSelector.ItemsSource = x?.LinkedAuras;
            })
            .AddTo(Anchors);
    }

    public IAuraListStateEvaluatorEditor AuraListSelector { get; }
}
