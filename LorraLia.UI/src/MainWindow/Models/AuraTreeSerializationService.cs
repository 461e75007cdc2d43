/*
 * Turns aura selections into text and back through the injected config serializer. SerializeSafe
 * accepts a single properties object, an array, an aura view model, a tree aura item or a tree
 * directory, and reduces each to an array of OverlayAuraProperties, so the output is a list.
 * DeserializeSafe reads either one object or a list and keeps only the entries whose IsValid is
 * true.
 */
using System;
using System.Linq;
using LorraLia.UI.AuraTree.ViewModels;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Core.ViewModels;
using PoeShared.Modularity;
using PoeShared.UI;

namespace LorraLia.UI.MainWindow.Models
{
    internal sealed class AuraTreeSerializationService : IAuraTreeSerializationService
    {
        private readonly IConfigSerializer configSerializer;

        public AuraTreeSerializationService(IConfigSerializer configSerializer)
        {
            this.configSerializer = configSerializer;
        }

        public string SerializeSafe(object data)
        {
            // A directory contributes the properties of every aura item found beneath it by
            // FindChildrenOfType, and OfType drops any Value that is not an IAuraViewModel. A
            // directory with no auras gives an empty array.
            object exportedObject = data switch
            {
                OverlayAuraProperties item => new[] {item},
                OverlayAuraProperties[] items => items,
                IAuraViewModel item => new[] {item.Properties},
                EyeAuraTreeViewItemViewModel item => new[] {item.Value.Properties},
                EyeDirectoryTreeViewItemViewModel item => item
                    .FindChildrenOfType<EyeAuraTreeViewItemViewModel>()
                    .Select(x => x.Value)
                    .OfType<IAuraViewModel>()
                    .Select(x => x.Properties)
                    .ToArray(),
                _ => throw new ArgumentOutOfRangeException(nameof(data), data, $"Expected to have data of type OverlayAuraProperties|IAuraViewModel, but was {data.GetType()}: {data}"),
            };
            return configSerializer.Serialize(exportedObject);
        }

        public OverlayAuraProperties[] DeserializeSafe(string data)
        {
            // Trimming first keeps surrounding whitespace, as from pasted text, away from the
            // deserializer.
            data = data.Trim();
            var result = configSerializer.DeserializeSingleOrList<OverlayAuraProperties>(data)
                .Where(x => x.IsValid)
                .ToArray();
            return result;
        }
    }
}
