/*
 * Represents a set of aura tree changes: aura and folder entries to add or update, plus full paths
 * of auras and folders to remove. Constructors sort the input into the two typed lists and start
 * both removal lists empty; callers set removals through init. Empty, IsEmpty and the two string
 * forms report on all four lists together.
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

namespace LorraLia.UI.Core.Services
{
    internal sealed record AuraTreeSnapshot
    {
        public IReadOnlyList<OverlayAuraProperties> Auras { get; init; }
        
        public IReadOnlyList<AuraFolderProperties> Folders { get; init; }

        public AuraTreeSnapshot(AuraTreeConfig auraTreeConfig) 
            : this(auraTreeConfig.Auras, auraTreeConfig.Folders)
        {
        }

        public AuraTreeSnapshot(params OverlayAuraProperties[] auras) : this(auras, Array.Empty<AuraFolderProperties>())
        {
        }

        public AuraTreeSnapshot(params AuraFolderProperties[] folders) : this(Array.Empty<OverlayAuraProperties>(), folders)
        {
        }

        /// <summary>
        /// Every other constructor ends here, so removal lists start as empty arrays rather than
        /// null.
        /// </summary>
        public AuraTreeSnapshot(IReadOnlyList<OverlayAuraProperties> auras, IReadOnlyList<AuraFolderProperties> folders)
        {
            Auras = auras;
            Folders = folders;
            FoldersToRemove = Array.Empty<string>();
            AurasToRemove = Array.Empty<string>();
        }

        /// <summary>
        /// Items that are neither auras nor folders are dropped.
        /// </summary>
        public AuraTreeSnapshot(IEnumerable<IAuraProperties> items) 
            : this(items.OfType<OverlayAuraProperties>().ToArray(), items.OfType<AuraFolderProperties>().ToArray())
        {
        }

        public IReadOnlyList<string> FoldersToRemove { get; init; }
        
        public IReadOnlyList<string> AurasToRemove { get; init; }

        /// <summary>
        /// Folders come before auras.
        /// </summary>
        public IEnumerable<IAuraProperties> AllItems => new IEnumerable<IAuraProperties>[]{Folders.EmptyIfNull(), Auras.EmptyIfNull().OfType<IAuraProperties>()}
            .SelectMany(x => x);

        /// <summary>
        /// True only when all four lists are empty.
        /// </summary>
        public bool IsEmpty => Auras.EmptyIfNull().IsEmpty() && Folders.EmptyIfNull().IsEmpty() && FoldersToRemove.EmptyIfNull().IsEmpty() && AurasToRemove.EmptyIfNull().IsEmpty();

        public override string ToString()
        {
            // Humanizer pluralises by count: one folder and three auras give "1 Folder, 3 Auras,
            // …".
            return $"{"Folders".ToQuantity(Folders?.Count ?? 0, ShowQuantityAs.Numeric)}, {"Auras".ToQuantity(Auras?.Count ?? 0, ShowQuantityAs.Numeric)}, {"Folders to remove".ToQuantity(FoldersToRemove?.Count ?? 0, ShowQuantityAs.Numeric)}, {"Auras to remove".ToQuantity(AurasToRemove?.Count ?? 0, ShowQuantityAs.Numeric)}";
        }

        /// <summary>
        /// Every entry, including the last, is followed by the delimiter. Entries are grouped as
        /// folders, auras, auras to remove, then folders to remove.
        /// </summary>
        public string ToFormattedString(string delimiter = "\n\t")
        {
            if (IsEmpty)
            {
                return "[Empty Changeset]";
            }
            
            var builder = new StringBuilder();

            Folders.ForEach(x => builder.Append("[FOLDER] " + x.FullPath + delimiter));
            Auras.ForEach(x => builder.Append("[AURA] " + x.FullPath + delimiter));
            AurasToRemove.ForEach(x => builder.Append("[AURA TO REMOVE] " + x + delimiter));
            FoldersToRemove.ForEach(x => builder.Append("[FOLDER TO REMOVE] " + x + delimiter));
            
            return builder.ToString();
        }
        
        /// <summary>
        /// Binds to the IAuraProperties constructor, so both lists are empty arrays.
        /// </summary>
        public static readonly AuraTreeSnapshot Empty = new AuraTreeSnapshot(ArraySegment<IAuraProperties>.Empty);

        /// <summary>
        /// Yields only the aura and folder lists; removal lists are not deconstructed.
        /// </summary>
        public void Deconstruct(out IReadOnlyList<OverlayAuraProperties> Auras, out IReadOnlyList<AuraFolderProperties> Folders)
        {
            Auras = this.Auras;
            Folders = this.Folders;
        }
    }
}
