using System.ComponentModel;

namespace LorraLia.Shared.Services;

/// <summary>
/// One linked aura of an aura list evaluator: whether it has the expected state, and whether its
/// links lead back to the aura that owns the evaluator.
/// </summary>
public interface IAuraEvaluator : INotifyPropertyChanged
{
    string Id { get; }

    IAuraViewModel Aura { get; }

    bool? IsActive { get; }

    bool? ExpectedIsActive { get; set; }

    bool? IsCyclicReference { get; }
}
