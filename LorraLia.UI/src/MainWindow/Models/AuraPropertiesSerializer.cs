/*
 * Converts several kinds of aura objects into serialized text, and turns text back into aura
 * properties. Serialize first reduces each supported input to an array of OverlayAuraProperties,
 * so the output is always list-shaped even for a single aura. Deserialize accepts either one
 * object or a list. It then keeps only the entries that report themselves valid.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.UI;
using PropertyBinder;

namespace LorraLia.UI.MainWindow.Models
{
    internal sealed class AuraPropertiesSerializer : IAuraSerializer
    {
        private readonly IConfigSerializer configSerializer;

        public AuraPropertiesSerializer(IConfigSerializer configSerializer)
        {
            this.configSerializer = configSerializer;
        }

        public string Serialize(object source)
        {
            object result;
            switch (source)
            {
                case OverlayAuraProperties properties:
                {
                    result = new[] {properties};
                    break;
                }
                case OverlayAuraProperties[] propertiesArray:
                {
                    result = propertiesArray;
                    break;
                }
                case AuraTreeItemViewModel auraViewModel:
                {
                    // The view model is cast to IAuraModel<OverlayAuraProperties> to reach its
                    // properties. A view model that does not implement it fails here with an
                    // InvalidCastException.
                    result = new[] {((IAuraModel<OverlayAuraProperties>)auraViewModel).Properties};
                    break;
                }
                case EyeAuraTreeViewItemViewModel treeItem:
                {
                    result = new[] {((IAuraModel<OverlayAuraProperties>)treeItem.Value).Properties};
                    break;
                }
                // A directory yields every nested aura item whose Value is an
                // AuraTreeItemViewModel. Items with other Value types are skipped by OfType. A
                // directory with no such items serializes as an empty array.
                case EyeDirectoryTreeViewItemViewModel directoryItem:
                {
                    result = directoryItem.FindChildrenOfType<EyeAuraTreeViewItemViewModel>().Select(x => x.Value)
                        .OfType<AuraTreeItemViewModel>().Select(x => ((IAuraModel<OverlayAuraProperties>)x).Properties).ToArray();
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(source), source, $@"Unsupported type {source.GetType()}: {source}");
            }


            return configSerializer.Serialize(result);
        }

        public OverlayAuraProperties[] Deserialize(string content)
        {
            // Surrounding whitespace is removed before the text is handed to the parser.
            content = content.Trim();

            // Entries whose IsValid is false are dropped. The returned array can therefore be
            // shorter than the parsed list, or empty.
            return configSerializer.DeserializeSingleOrList<OverlayAuraProperties>(content).Where(x => x.IsValid).ToArray();
        }
    }
}
