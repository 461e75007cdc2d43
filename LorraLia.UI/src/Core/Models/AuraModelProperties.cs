/*
 * Holds an aura's stored settings: its name and folder, creation and change times, how its
 * triggers combine, and five arrays of config metadata for triggers, enter actions, while-active
 * actions, exit actions and cores. The stored properties go to JSON. The [JsonIgnore] members are
 * worked out from them on each read. FullPath joins Path and Name, and assigning it splits a path
 * back into the two. Validity rests only on Id being set and differing from the default overlay's
 * Id. Printing, hashing and equality are written out by hand, and the arrays in them are matched
 * by reference rather than by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using Newtonsoft.Json;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models;

public record AuraModelProperties : AuraPropertiesBase, ICanSetTimestamp, IHasTimestamp, ICanSetPath, IHasPath, IHasName
{
    public string Name { get; set; }
    public string Path { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
    public bool WhileActiveActionsCanBeInterrupted { get; set; }
    public AuraEvaluatorConditionType TriggersConditionType { get; set; }
    public PoeConfigMetadata<IAuraProperties>[] TriggerProperties { get; set; }
    public PoeConfigMetadata<IAuraProperties>[] OnEnterActionProperties { get; set; }
    public PoeConfigMetadata<IAuraProperties>[] WhileActiveActionProperties { get; set; }
    public PoeConfigMetadata<IAuraProperties>[] OnExitActionProperties { get; set; }
    public PoeConfigMetadata<IAuraProperties>[] CoresProperties { get; set; }
        
    [JsonIgnore]
    public string FullPath
    {
        // A null part counts as empty, so Path "Folder" and Name "Aura" give "Folder" plus the
        // platform separator plus "Aura". A null Path gives just "Aura".
        get => System.IO.Path.Combine(Path ?? string.Empty, Name ?? string.Empty);
        // Assigning a bare file name such as "Aura" leaves Path as an empty string and puts the
        // whole value in Name.
        set
        {
            Path = System.IO.Path.GetDirectoryName(value ?? string.Empty);
            Name = System.IO.Path.GetFileName(value ?? string.Empty);
        }
    }

    /// <summary>
    /// Virtual so derived records can add their own checks, which would also change what
    /// PrintMembers reports for IsValid.
    /// </summary>
    [JsonIgnore]
    public virtual bool IsValid => HasValidId;

    /// <summary>
    /// Flattens all five arrays, each passed through EmptyIfNull, and keeps only the entries whose
    /// Value is null. A new array is built on every read.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<PoeConfigMetadata<IAuraProperties>> UnknownProperties => new[]
        {
            CoresProperties,
            TriggerProperties,
            OnEnterActionProperties, WhileActiveActionProperties, OnExitActionProperties
        }
        .SelectMany(x => x.EmptyIfNull())
        .Where(x => x.Value == null)
        .ToArray();

    /// <summary>
    /// If OverlayAuraProperties.Default is null, the right side compares null with a non-empty Id
    /// and is false. Only the empty check then applies.
    /// </summary>
    [JsonIgnore]
    public virtual bool HasValidId => !(string.IsNullOrEmpty(Id) || OverlayAuraProperties.Default?.Id == Id);

    /// <summary>
    /// Overrides the base Version with a starting value of 2, which takes part in both GetHashCode
    /// and Equals below.
    /// </summary>
    public override int Version { get; set; } = 2;

    /// <summary>
    /// Builds the member list used by the record's ToString. The ", " goes in only when the base
    /// wrote members of its own, so the output never starts with a stray separator. The arrays are
    /// appended through their own ToString, which for arrays gives the type name rather than the
    /// elements. The computed FullPath, IsValid, UnknownProperties and HasValidId are evaluated
    /// here as well.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(FullPath));
        builder.Append(" = ");
        builder.Append(FullPath);
        builder.Append(", ");
        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append(Name);
        builder.Append(", ");
        builder.Append(nameof(Path));
        builder.Append(" = ");
        builder.Append(Path);
        builder.Append(", ");
        builder.Append(nameof(CreatedAt));
        builder.Append(" = ");
        builder.Append(CreatedAt);
        builder.Append(", ");
        builder.Append(nameof(ModifiedAt));
        builder.Append(" = ");
        builder.Append(ModifiedAt);
        builder.Append(", ");
        builder.Append(nameof(WhileActiveActionsCanBeInterrupted));
        builder.Append(" = ");
        builder.Append(WhileActiveActionsCanBeInterrupted);
        builder.Append(", ");
        builder.Append(nameof(TriggersConditionType));
        builder.Append(" = ");
        builder.Append(TriggersConditionType);
        builder.Append(", ");
        builder.Append(nameof(TriggerProperties));
        builder.Append(" = ");
        builder.Append(TriggerProperties);
        builder.Append(", ");
        builder.Append(nameof(OnEnterActionProperties));
        builder.Append(" = ");
        builder.Append(OnEnterActionProperties);
        builder.Append(", ");
        builder.Append(nameof(WhileActiveActionProperties));
        builder.Append(" = ");
        builder.Append(WhileActiveActionProperties);
        builder.Append(", ");
        builder.Append(nameof(OnExitActionProperties));
        builder.Append(" = ");
        builder.Append(OnExitActionProperties);
        builder.Append(", ");
        builder.Append(nameof(CoresProperties));
        builder.Append(" = ");
        builder.Append(CoresProperties);
        builder.Append(", ");
        builder.Append(nameof(IsValid));
        builder.Append(" = ");
        builder.Append(IsValid);
        builder.Append(", ");
        builder.Append(nameof(UnknownProperties));
        builder.Append(" = ");
        builder.Append(UnknownProperties);
        builder.Append(", ");
        builder.Append(nameof(HasValidId));
        builder.Append(" = ");
        builder.Append(HasValidId);
        return true;
    }

    /// <summary>
    /// Starts from the base hash, then for each field multiplies by the constant and adds that
    /// field's hash. The arrays are hashed by reference, which matches Equals: two records holding
    /// different array instances with the same contents usually hash differently.
    /// </summary>
    public override int GetHashCode()
    {
        const int multiplier = -1521134295;
        var hashCode = base.GetHashCode();
        hashCode = hashCode * multiplier + EqualityComparer<string>.Default.GetHashCode(Name);
        hashCode = hashCode * multiplier + EqualityComparer<string>.Default.GetHashCode(Path);
        hashCode = hashCode * multiplier + EqualityComparer<DateTime>.Default.GetHashCode(CreatedAt);
        hashCode = hashCode * multiplier + EqualityComparer<DateTime>.Default.GetHashCode(ModifiedAt);
        hashCode = hashCode * multiplier + EqualityComparer<bool>.Default.GetHashCode(WhileActiveActionsCanBeInterrupted);
        hashCode = hashCode * multiplier + EqualityComparer<AuraEvaluatorConditionType>.Default.GetHashCode(TriggersConditionType);
        hashCode = hashCode * multiplier + EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.GetHashCode(TriggerProperties);
        hashCode = hashCode * multiplier + EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.GetHashCode(OnEnterActionProperties);
        hashCode = hashCode * multiplier + EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.GetHashCode(WhileActiveActionProperties);
        hashCode = hashCode * multiplier + EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.GetHashCode(OnExitActionProperties);
        hashCode = hashCode * multiplier + EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.GetHashCode(CoresProperties);
        hashCode = hashCode * multiplier + EqualityComparer<int>.Default.GetHashCode(Version);
        return hashCode;
    }

    /// <summary>
    /// Arrays count as equal only when both records point to the same array instance, or both are
    /// null. Copying the contents into a new array makes otherwise identical records unequal.
    /// </summary>
    public virtual bool Equals(AuraModelProperties other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }
            
        return base.Equals(other) &&
               EqualityComparer<string>.Default.Equals(Name, other.Name) &&
               EqualityComparer<string>.Default.Equals(Path, other.Path) &&
               EqualityComparer<DateTime>.Default.Equals(CreatedAt, other.CreatedAt) &&
               EqualityComparer<DateTime>.Default.Equals(ModifiedAt, other.ModifiedAt) &&
               EqualityComparer<bool>.Default.Equals(WhileActiveActionsCanBeInterrupted, other.WhileActiveActionsCanBeInterrupted) &&
               EqualityComparer<AuraEvaluatorConditionType>.Default.Equals(TriggersConditionType, other.TriggersConditionType) &&
               EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.Equals(TriggerProperties, other.TriggerProperties) &&
               EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.Equals(OnEnterActionProperties, other.OnEnterActionProperties) &&
               EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.Equals(WhileActiveActionProperties, other.WhileActiveActionProperties) &&
               EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.Equals(OnExitActionProperties, other.OnExitActionProperties) &&
               EqualityComparer<PoeConfigMetadata<IAuraProperties>[]>.Default.Equals(CoresProperties, other.CoresProperties) &&
               EqualityComparer<int>.Default.Equals(Version, other.Version);
    }
}
