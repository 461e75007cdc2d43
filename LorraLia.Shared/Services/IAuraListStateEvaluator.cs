using LorraLia.Shared.Modularity;

namespace LorraLia.Shared.Services;

/// <summary>
/// A list of linked auras (and folders) that is active when all (or any) of them have their expected state.
/// </summary>
public interface IAuraListStateEvaluator : IAuraModel<AuraEvaluatorProperties>
{
    IAuraContext Context { get; }

    bool IsActive { get; }

    int Count { get; }

    bool HasCyclicReferences { get; }

    bool AllowSelfLink { get; set; }

    bool? DefaultIsActive { get; set; }

    AuraEvaluatorOperationMode OperationMode { get; set; }

    IAuraEvaluator Add(string auraId);

    IAuraEvaluator AddFolderById(string folderId);

    void Remove(string auraId);

    bool Contains(string auraId);
}
