using System;

namespace LorraLia.Shared;

/// <summary>
/// The run state that an aura hands to its action: whether the run is cancelled, and until when
/// the action may run; a cancelled action moves that time later by PostponePeriodSeconds.
/// </summary>
public sealed class AuraActionSource
{
    public bool IsCancellationRequested { get; set; }

    public int PostponePeriodSeconds { get; set; }

    public DateTime CanExecuteUntilUtc { get; set; }
}
