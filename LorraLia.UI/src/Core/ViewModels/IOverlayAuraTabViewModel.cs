/*
 * Extends the aura view model for a tab with trigger-only, overlay and icon values.
 */
namespace LorraLia.UI.Core.ViewModels
{
    internal interface IOverlayAuraTabViewModel : IEyeAuraViewModel
    {
        bool IsTriggerOnlyAura { get; }

        bool AuraHasOverlay { get; }

        string Icon { get; }
    }
}
