using LorraLia.Shared.Model;

namespace LorraLia.Shared;

/// <summary>
/// An aura as its parts see it: its path, its cores, triggers and action groups, and the factory of
/// its parts.
/// </summary>
public interface IAuraContext : IAuraModel
{
    string Path { get; }

    string FullPath { get; }

    IComplexAuraCore Cores { get; }

    IComplexAuraTrigger Triggers { get; }

    IComplexAuraAction OnEnterActions { get; }

    IComplexAuraAction WhileActiveActions { get; }

    IComplexAuraAction OnExitActions { get; }

    T CreateModel<T>(IAuraProperties properties) where T : IAuraModel;
}
