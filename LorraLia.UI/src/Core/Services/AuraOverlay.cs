using System;

namespace LorraLia.UI.Core.Services;

/// <summary>
/// A view of an aura's activity: the aura sets whether it is active or paused, and the tracker
/// publishes its activation, while-active and deactivation states.
/// </summary>
internal interface AuraOverlay
{
    bool IsActive { get; set; }

    bool IsPaused { get; set; }

    TimeSpan WhileActivePeriod { get; }

    string Name { get; set; }

    IObservable<AuraActivityTracker.IActivityState> WhenActivated { get; }
    
    IObservable<AuraActivityTracker.IActivityState> WhileActive { get; }
    
    IObservable<AuraActivityTracker.IActivityState> WhenDeactivated { get; }
}
