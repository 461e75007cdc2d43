using System;

namespace LorraLia.Shared;

/// <summary>
/// Marks a model property that is part of the aura's saved settings.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AuraPropertyAttribute : Attribute
{
}
