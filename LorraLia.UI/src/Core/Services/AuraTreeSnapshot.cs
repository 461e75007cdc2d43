/*
 * Describes one batch of changes to an aura tree: folders and auras to add or update, plus the
 * paths of folders and auras to remove. Every secondary constructor funnels into the primary one,
 * and the removal lists start empty and can be set only through init. AllItems, IsEmpty and
 * ToString treat null lists as empty, while Describe renders the batch as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Prism.Modularity;
using Humanizer;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Services;

internal sealed record AuraTreeSnapshot(IReadOnlyList<OverlayAuraProperties> Auras, IReadOnlyList<AuraFolderProperties> Folders)
{
    /// <summary>
    /// Built through the sequence constructor from an empty segment, so both lists are empty arrays
    /// and IsEmpty is true.
    /// </summary>
    public static readonly AuraTreeSnapshot Empty = new(ArraySegment<IAuraProperties>.Empty);
        
    public AuraTreeSnapshot(AuraTreeConfig config) : this(config.Auras, config.Folders)
    {
    }
        
    public AuraTreeSnapshot(params OverlayAuraProperties[] auras) : this(auras, Array.Empty<AuraFolderProperties>())
    {
    }
        
    public AuraTreeSnapshot(params AuraFolderProperties[] folders) : this(Array.Empty<OverlayAuraProperties>(), folders)
    {
    }

    /// <summary>
    /// Splits a mixed sequence by runtime type; items that are neither kind are dropped.
    /// </summary>
    public AuraTreeSnapshot(IEnumerable<IAuraProperties> auras) : this(auras.OfType<OverlayAuraProperties>().ToArray(), auras.OfType<AuraFolderProperties>().ToArray())
    {
    }

    public IReadOnlyList<string> FoldersToRemove { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> AurasToRemove { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Yields folders first, then auras.
    /// </summary>
    public IEnumerable<IAuraProperties> AllItems => new IEnumerable<IAuraProperties>[] { Folders.EmptyIfNull(), Auras.EmptyIfNull().OfType<IAuraProperties>() }.SelectMany(x => x);

    public bool IsEmpty => Auras.EmptyIfNull().IsEmpty()
                           && Folders.EmptyIfNull().IsEmpty()
                           && FoldersToRemove.EmptyIfNull().IsEmpty()
                           && AurasToRemove.EmptyIfNull().IsEmpty();

    public override string ToString()
    {
        // Humanizer pluralizes each label, e.g. "2 folders, 1 aura, 0 folder removals, 0 aura
        // removals".
        return $"{"folder".ToQuantity(Folders?.Count ?? 0, ShowQuantityAs.Numeric)}, {"aura".ToQuantity(Auras?.Count ?? 0, ShowQuantityAs.Numeric)}, {"folder removal".ToQuantity(FoldersToRemove?.Count ?? 0, ShowQuantityAs.Numeric)}, {"aura removal".ToQuantity(AurasToRemove?.Count ?? 0, ShowQuantityAs.Numeric)}";
    }

    public string Describe(string newLine = "\n\t")
    {
        if (IsEmpty)
        {
            return "EMPTY";
        }
            
        var result = new StringBuilder();
            
        // Order is folder updates, aura updates, aura removals, folder removals; each entry ends
        // with newLine, so the default starts every line after the first with a tab.
        Folders.ForEach(x => result.Append("Folder to update: " + x.FullPath + newLine));
        Auras.ForEach(x => result.Append("Aura to update: " + x.FullPath + newLine));
        AurasToRemove.ForEach(x => result.Append("Aura to remove: " + x + newLine));
        FoldersToRemove.ForEach(x => result.Append("Folder to remove: " + x + newLine));

        return result.ToString();
    }
}
