using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PoeShared.Scaffolding;

namespace LorraLia.Shared.Modularity;

/// <summary>
/// Saved settings of an aura list evaluator: the linked auras and folders with their expected
/// states, and how they combine.
/// </summary>
public sealed class AuraEvaluatorProperties : IAuraProperties, ICanSetId
{
    public string Id { get; set; }

    public int Version { get; set; } = 1;

    public AuraStateDescriptor[] Conditions { get; set; } = Array.Empty<AuraStateDescriptor>();

    public AuraEvaluatorOperationMode OperationMode { get; set; }

    [JsonIgnore]
    public IReadOnlySet<string> LinkedAuraIds
    {
        get => Conditions.EmptyIfNull().Select(x => x.AuraId).Where(x => !string.IsNullOrEmpty(x)).ToHashSet();
        set => Conditions = value.EmptyIfNull().Select(x => new AuraStateDescriptor { AuraId = x, IsActive = true }).ToArray();
    }

    [JsonIgnore]
    public IReadOnlySet<string> LinkedFolderIds => Conditions.EmptyIfNull().Select(x => x.FolderId).Where(x => !string.IsNullOrEmpty(x)).ToHashSet();

    public void ReplaceId(string previousId, string newId)
    {
        Conditions = Conditions.EmptyIfNull()
            .Select(x => x.AuraId == previousId ? x with { AuraId = newId } : x.FolderId == previousId ? x with { FolderId = newId } : x)
            .ToArray();
    }

    /// <summary>
    /// Older saves held bare aura ids; they become conditions that expect each aura to be active.
    /// Settings that already hold conditions are kept as they are.
    /// </summary>
    public static AuraEvaluatorProperties FromObsoleteAuraIds(string[] auraIds, AuraEvaluatorOperationMode operationMode)
    {
        return new AuraEvaluatorProperties { LinkedAuraIds = auraIds.EmptyIfNull().ToHashSet(), OperationMode = operationMode };
    }

    public static AuraEvaluatorProperties FromObsoleteAuraIds(AuraEvaluatorProperties properties, string[] auraIds, bool isAnyMode)
    {
        return properties?.Conditions?.Length > 0 || auraIds == null || auraIds.Length == 0
            ? properties ?? new AuraEvaluatorProperties()
            : FromObsoleteAuraIds(auraIds, isAnyMode ? AuraEvaluatorOperationMode.Any : AuraEvaluatorOperationMode.All);
    }
}
