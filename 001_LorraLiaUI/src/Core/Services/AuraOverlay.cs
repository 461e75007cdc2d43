using System;

namespace LorraLia.UI.Core.Services;

/// <summary>
/// Read-side view of a trigger's activity, with pause as the only writable state.
/// </summary>
internal interface AuraOverlay
{
    bool IsActive { get; }

    bool IsPaused { get; set; }

    TimeSpan WhileActivePeriod { get; }

    string Name { get; }

    IObservable<AuraActivityTracker.IActivityState> WhenActivated { get; }
    
    IObservable<AuraActivityTracker.IActivityState> WhileActive { get; }
    
    IObservable<AuraActivityTracker.IActivityState> WhenDeactivated { get; }
}
