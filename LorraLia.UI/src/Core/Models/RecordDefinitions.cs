/*
 * Settings records that overlay cores save and load. OverlayCoreProperties holds the state shared
 * by overlays, with defaults for a new overlay, and keeps the obsolete OverlayBounds so older
 * saved settings can still be read. OverlayDependenciesViewerProperties adds the linked aura
 * evaluator's settings and exposes its linked aura ids through them. VersionedOverlayProperties is
 * a concrete record that adds only Version.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Media;
using Newtonsoft.Json;
using DynamicData;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using LorraLia.Shared;
using LorraLia.Shared.Modularity;
using LorraLia.Shared.Scaffolding;
using LorraLia.Shared.Services;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using LorraLia.UI.Overlay.ViewModels;
using Force.DeepCloner;
using JetBrains.Annotations;
using PoeShared;
using PoeShared.Native;
using PoeShared.Prism;
using PoeShared.Scaffolding;
using PropertyBinder;
using Color = System.Windows.Media.Color;

namespace LorraLia.UI.Core.Models
{
    public sealed record OverlayDependenciesViewerProperties : OverlayCoreProperties, IHasLinkedAuraIds
    {
        public override int Version { get; set; } = 1;

        public AuraEvaluatorProperties EvaluatorProperties { get; set; } = new();

        /// <summary>
        /// Marked JsonIgnore because the ids are already serialized inside EvaluatorProperties;
        /// getting and setting both go straight to that object.
        /// </summary>
        [JsonIgnore]
        public IReadOnlySet<string> LinkedAuraIds
        {
            get => EvaluatorProperties.LinkedAuraIds;
            set => EvaluatorProperties.LinkedAuraIds = value;
        }

        /// <summary>
        /// Id replacement is left entirely to the evaluator's properties, which hold the ids.
        /// </summary>
        public void ReplaceId(string previousId, string newId) => EvaluatorProperties.ReplaceId(previousId, newId);
    }
}

namespace LorraLia.UI.Core.Models
{
    internal sealed record VersionedOverlayProperties : OverlayCoreProperties
    {
        /// <summary>
        /// There is no initializer here, so Version is 0 unless it is set.
        /// </summary>
        public override int Version { get; set; }
    }
}

namespace LorraLia.UI.Core.Models
{
    public abstract record OverlayCoreProperties : AuraPropertiesBase, IOverlayCoreProperties
    {
        [Obsolete("This property is now embedded in OverlayPosition and will be removed in the future")]
        public Rectangle OverlayBounds { get; set; }

        /// <summary>
        /// A new overlay sits 58 by 58 at 72,72, anchored top-left with no offset.
        /// </summary>
        public ComplexPositionProperties OverlayPosition { get; set; } =
            new()
            {
                Bounds = new Rectangle(72, 72, 58, 58),
                AnchorType = RegionAnchorType.TopLeft,
                Offset = Rectangle.Empty
            };

        public double BorderThickness { get; set; }

        public Color BorderColor { get; set; } = Colors.AntiqueWhite;

        public Color BackgroundColor { get; set; }

        public bool IsClickThrough { get; set; } = true;

        public double ThumbnailOpacity { get; set; } = 0.96d;
        
        public bool MaintainAspectRatio { get; set; } = true;
    }
}
