using System;

namespace LorraLia.Shared;

/// <summary>
/// What a running action holds; Required is held while an action's work is under way.
/// </summary>
[Flags]
public enum OwnedPrivilege
{
    None = 0,
    Required = 1
}
