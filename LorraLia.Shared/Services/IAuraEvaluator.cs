using PoeShared.Scaffolding;

namespace LorraLia.Shared.Services;

/// <summary>
/// One linked aura of an aura list evaluator: the aura found by its id, the state it is expected
/// to have, and whether it has that state.
/// </summary>
public interface IAuraEvaluator : IDisposableReactiveObject
{
    string Id { get; }

    IAuraViewModel Aura { get; }

    bool? IsActive { get; }

    bool? ExpectedIsActive { get; set; }

    bool? IsCyclicReference { get; }
}
