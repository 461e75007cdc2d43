/*
 * Turns the many kinds of aura-tree objects into one AuraTreeConfig and turns that config to and
 * from text through the injected IConfigSerializer. Serialize(object) first normalizes its input
 * through Deserialize(object) and then writes the config's items as a single array.
 * DeserializeFromText goes the other way: it parses text holding one item or a list and rebuilds a
 * config from only the valid aura and folder entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Prism.Modularity;
using PoeShared.Modularity;
using PoeShared.UI;

namespace LorraLia.UI.Core.Services
{
    internal sealed class AuraTreeConfigSerializer : IAuraTreeConfigSerializer
    {
        private readonly IConfigSerializer configSerializer;

        public AuraTreeConfigSerializer(IConfigSerializer configSerializer)
        {
            this.configSerializer = configSerializer;
        }

        public string Serialize(object data)
        {
            // Normalizing first means an unsupported input type throws here, before any text is
            // produced.
            var config = Deserialize(data);
            return Serialize(config);
        }

        public string Serialize(AuraTreeConfig config)
        {
            // The items are copied into an array so that the serializer receives one list holding
            // both auras and folders.
            var items = config.AllItems.ToArray();
            return configSerializer.Serialize(items);
        }

        public AuraTreeConfig Deserialize(object data)
        {
            AuraTreeConfig result;
            // A switch uses the first case that matches, so an object that fits several of these
            // types is handled by the earliest one.
            switch (data)
            {
                case AuraTreeConfig config:
                    result = config;
                    break;
                case AuraTreeSnapshot container:
                    result = new AuraTreeConfig(container.Auras.ToArray(), container.Folders.ToArray());
                    break;
                case OverlayAuraProperties properties:
                    result = new AuraTreeConfig(new[] { properties });
                    break;
                case IAuraTreeAura overlayAura:
                    result = new AuraTreeConfig(new[] { overlayAura.Properties });
                    break;
                case AuraFolderProperties auraFolderProperties:
                    result = new AuraTreeConfig(new[] { auraFolderProperties });
                    break;
                case IAuraFolderModel auraFolderModel:
                    result = new AuraTreeConfig(new[] { auraFolderModel.Properties });
                    break;
                case IAuraTreeFolderNode overlayAurasFolder:
                    // A folder node brings along what sits below it, while every other single-item
                    // case wraps just one properties object.
                    result = FromFolder(overlayAurasFolder);
                    break;
                case IAuraTreeAuraNode treeViewItem:
                    result = new AuraTreeConfig(new[] { treeViewItem.Value.Properties });
                    break;
                case IAuraProperties[] properties when properties != null:
                    result = new AuraTreeConfig((IEnumerable<IAuraProperties>)properties);
                    break;
                default:
                    // Any other type is rejected, and the message names both its runtime type and
                    // its value.
                    throw new ArgumentOutOfRangeException(nameof(data), data, $"Unknown data type - {data.GetType()}: {data}");
            }
            return result;
        }

        public AuraTreeConfig DeserializeFromText(string text)
        {
            // Surrounding whitespace is trimmed before parsing, and the text may hold either one
            // item or a list.
            var trimmed = text.Trim();

            var items = configSerializer.DeserializeSingleOrList<IAuraProperties>(trimmed).ToArray();
            // Items of any other IAuraProperties type, and items whose IsValid is false, are
            // dropped without an error.
            var auras = items.OfType<OverlayAuraProperties>().Where(x => x.IsValid).ToArray();
            var folders = items.OfType<AuraFolderProperties>().Where(x => x.IsValid).ToArray();
            return new AuraTreeConfig(auras, folders);
        }

        private static AuraTreeConfig FromFolder(IAuraTreeFolderNode folderNode)
        {
            var folders = folderNode.FindChildrenOfType<IAuraTreeFolderNode>()
                .Select(x => x.Folder)
                .Select(x => x.Properties)
                .ToArray();

            var auras = folderNode.FindChildrenOfType<IAuraTreeAuraNode>()
                .Select(x => x.Value)
                .Select(x => x.Properties)
                .ToArray();
            // The folder's own properties come first in the folder array, followed by those of its
            // child folders.
            return new AuraTreeConfig(auras, new[]
                {
                    folderNode.Folder.Properties,
                }
                .Concat(folders)
                .ToArray());
        }
    }
}
