/*
 * Holds an aura tree as two separate lists, overlay auras and folders, plus a version number used
 * by the config system. The constructors split a mixed item sequence by type, and AllItems joins
 * the two lists back together with folders first. Helper methods derive the paths' common root
 * directory, a sorted text listing and a count summary, and compare configs by both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using Humanizer;
using Newtonsoft.Json;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Prism.Modularity;

public sealed record AuraTreeConfig : IPoeEyeConfigVersioned
{
    /// <summary>
    /// Built through the IEnumerable constructor, so both lists end up as empty arrays rather than
    /// null.
    /// </summary>
    public static readonly AuraTreeConfig Empty = new(ArraySegment<IAuraProperties>.Empty); 
    
    private readonly IReadOnlyList<OverlayAuraProperties> auras = Array.Empty<OverlayAuraProperties>();
    private readonly IReadOnlyList<AuraFolderProperties> folders = Array.Empty<AuraFolderProperties>();
    private int version = 1;

    public AuraTreeConfig()
    {
    }

    public AuraTreeConfig(IReadOnlyList<OverlayAuraProperties> auras, IReadOnlyList<AuraFolderProperties> folders)
    {
        Auras = auras;
        Folders = folders;
    }

    public AuraTreeConfig(params OverlayAuraProperties[] auras) : this(auras, Array.Empty<AuraFolderProperties>())
    {
    }

    public AuraTreeConfig(params AuraFolderProperties[] folders) : this(Array.Empty<OverlayAuraProperties>(), folders)
    {
    }

    /// <summary>
    /// Items of any other IAuraProperties type are dropped, and the sequence is enumerated twice.
    /// </summary>
    public AuraTreeConfig(IEnumerable<IAuraProperties> allItems) : this(
        allItems.OfType<OverlayAuraProperties>().ToArray(), 
        allItems.OfType<AuraFolderProperties>().ToArray())
    {
    }

    public IReadOnlyList<OverlayAuraProperties> Auras
    {
        get => auras;
        init => auras = value;
    }

    public IReadOnlyList<AuraFolderProperties> Folders
    {
        get => folders;
        init => folders = value;
    }

    /// <summary>
    /// Computed from Auras and Folders and not serialized; a null list counts as empty.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<IAuraProperties> AllItems => new[]
        {
            Folders.EmptyIfNull(),
            Auras.EmptyIfNull().OfType<IAuraProperties>()
        }.SelectMany(x => x);

    [JsonIgnore]
    public bool IsEmpty => Auras.EmptyIfNull().IsEmpty() && Folders.EmptyIfNull().IsEmpty();

    /// <summary>
    /// Only auras contribute here; folders' unknown properties are not gathered.
    /// </summary>
    public IReadOnlyList<PoeConfigMetadata<IAuraProperties>> CalculateUnknownProperties()
    {
        return Auras.EmptyIfNull().SelectMany(x => x.UnknownProperties).ToArray();
    }

    /// <summary>
    /// Folders supply FullPath and auras supply Path, and the shared root is taken over all of
    /// them.
    /// </summary>
    public string CalculateRootPath()
    {
        var allItemsPath = new[] { Folders.Select(x => x.FullPath), Auras.Select(x => x.Path) }.SelectMany(x => x);
        return allItemsPath.ToArray().GetCommonRootDirectory();
    }

    public int Version
    {
        get => version;
        set => version = value;
    }
    
    /// <summary>
    /// Each line is "FullPath [Id]", sorted by FullPath, with separator between lines.
    /// </summary>
    public string ToTable(string separator = "\n\t")
    {
        return AllItems
            .Select(x => x switch
            {
                OverlayAuraProperties aura => (aura.Name, aura.Path, aura.FullPath, aura.Id),
                AuraFolderProperties folder => (folder.Name, folder.Path, folder.FullPath, folder.Id),
                _ => throw new InvalidStateException($"Unknown type: {x}")
            })
            .OrderBy(x => x.FullPath)
            .Select(x => $"{x.FullPath} [{x.Id}]")
            .JoinStrings(separator:separator);
    }
    
    public override string ToString()
    {
        // For example, 2 folders and 1 aura give "2 folders and 1 aura"; a null list counts as 0.
        return "folder".ToQuantity(Folders?.Count ?? 0, ShowQuantityAs.Numeric) + " and " + "aura".ToQuantity(Auras?.Count ?? 0, ShowQuantityAs.Numeric);
    }

    public bool Equals(AuraTreeConfig other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Version takes no part in equality or in GetHashCode.
        return object.Equals(Auras, other.Auras) && object.Equals(Folders, other.Folders);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Auras, Folders);
    }
}
