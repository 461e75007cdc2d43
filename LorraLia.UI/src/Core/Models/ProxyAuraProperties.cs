/*
 * Wraps one PoeConfigMetadata entry so it can be used as aura properties. Version reads from and
 * writes to that metadata, and ModuleName exposes its AssemblyName. The private copy constructor,
 * used by with-expressions, passes the same metadata instance on. Because of that, setting Version
 * on a copy also changes the original.
 */
using System.Collections.Generic;
using LorraLia.Shared;
using PoeShared.Modularity;

namespace LorraLia.UI.Core.Models;

public sealed record ProxyAuraProperties : AuraPropertiesBase
{
    private readonly PoeConfigMetadata<IAuraProperties> metadata;

    public ProxyAuraProperties(PoeConfigMetadata<IAuraProperties> metadata)
    {
        this.metadata = metadata;
    }

    public PoeConfigMetadata<IAuraProperties> Metadata => metadata;
    public string ModuleName => Metadata.AssemblyName;
    public override int Version
    {
        // A metadata entry with no Version reads as 0.
        get => Metadata.Version ?? 0;
        set => Metadata.Version = value;
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append(nameof(Metadata));
        builder.Append(" = ");
        builder.Append(Metadata);
        builder.Append(", ");
        builder.Append(nameof(ModuleName));
        builder.Append(" = ");
        builder.Append(ModuleName);
        return true;
    }

    public override int GetHashCode()
    {
        // Mixes the base hash with the metadata's hash, using the same multiplier as
        // AuraModelProperties.
        return base.GetHashCode() * -1521134295 + EqualityComparer<PoeConfigMetadata<IAuraProperties>>.Default.GetHashCode(metadata);
    }

    /// <summary>
    /// Two proxies are equal when the base parts match and the default comparer finds their
    /// metadata objects equal.
    /// </summary>
    public bool Equals(ProxyAuraProperties other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }
            
        return base.Equals(other) &&
               EqualityComparer<PoeConfigMetadata<IAuraProperties>>.Default.Equals(metadata, other.metadata);
    }

    /// <summary>
    /// The reference to the metadata is shared, not cloned, so a copy and its original read and
    /// write the same Version.
    /// </summary>
    private ProxyAuraProperties(ProxyAuraProperties original) : base(original)
    {
        metadata = original.metadata;
    }
}
