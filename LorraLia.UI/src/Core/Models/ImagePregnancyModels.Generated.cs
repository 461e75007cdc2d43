/*
 * Defines two sealed models that expose aura state to bindings: a folder in a tree and a composite
 * position. AuraFolderModel keeps its path, parent, depth, name, selection and edit mode in
 * private fields behind read-only properties. IsExpanded is publicly settable and
 * EffectiveEditMode privately settable, and both raise PropertyChanged only when the value
 * changes. ComplexPositionModel exposes bounds rectangles, reset commands and attached-window
 * state. Its AnchorType and SourceBoundsAreAbsolute keep their values in region adapters rather
 * than in fields of its own.
 */
#pragma warning disable
namespace LorraLia.UI.Core.Models
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using DynamicData;
    using DynamicData.Binding;
    using Newtonsoft.Json;
    using PropertyBinder;
    using PropertyTools.DataAnnotations;
    using PoeShared.Bindings;
    using PoeShared.Modularity;
    using PoeShared.Native;
    using PoeShared.Scaffolding;
    using LorraLia.Shared;
    using LorraLia.Shared.Services;
    using LorraLia.Controls.Models;
    using LorraLia.OnTopReplica;
    using LorraLia.Controls.Services.Regions;
    internal sealed class AuraFolderModel : AuraModelBase<AuraFolderProperties>, IAuraFolderModel, IAuraItemModel, ICanBeSelected
    {
        public string Path => path;

        [AuraProperty]
        public string FullPath => fullPath;

        public IAuraFolderModel ParentFolder => parentFolder;

        [AuraProperty]
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                // The equality guard means assigning the current value again raises no
                // PropertyChanged, so listeners only hear real changes.
                if (isExpanded == value)
                {
                    return;
                }
                isExpanded = value;
                this.RaisePropertyChanged(nameof(IsExpanded));
            }
        }

        public int Depth => depth;

        [AuraProperty]
        public DateTime CreatedAt => createdAt;

        public string Name => name;

        public bool IsSelected => isSelected;
        public AuraEditMode EditMode => editMode;

        public AuraEditMode EffectiveEditMode
        {
            get => effectiveEditMode;
            private set
            {
                // Same guard as IsExpanded: repeated assignments of an equal mode notify nobody.
                if (effectiveEditMode == value)
                {
                    return;
                }
                effectiveEditMode = value;
                this.RaisePropertyChanged(nameof(EffectiveEditMode));
            }
        }

        private static readonly PropertyBinder.Binder<AuraFolderModel> binder;
        private readonly LorraLia.UI.Core.Services.AuraDependencies dependencies;
        private readonly LorraLia.UI.Core.Services.AuraFolderContext folderContext;
        private string path;
        private string fullPath;
        private IAuraFolderModel parentFolder;
        private bool isExpanded;
        private int depth;
        private DateTime createdAt;
        private string name;
        private bool isSelected;
        private AuraEditMode editMode;
        private AuraEditMode effectiveEditMode;

        public AuraFolderModel(
            AuraFolderProperties properties,
            LorraLia.UI.Core.Services.AuraDependencies dependencies,
            LorraLia.UI.Core.Services.AuraFolderContext folderContext)
        {
            // The dependencies and folder context are kept only as readonly fields; this class
            // does not use them itself.
            this.dependencies = dependencies;
            this.folderContext = folderContext;
            // Properties is assigned before the binder is attached, so the binder starts from the
            // supplied properties rather than an unset value.
            Properties = properties;
            // The attachment returned by the static binder is added to Anchors, which ties its
            // lifetime to the model's other anchored resources.
            binder.Attach(this).AddTo(Anchors);
        }
    }

    internal sealed class ComplexPositionModel : AuraModelBase<ComplexPositionProperties>, IComplexPositionModel
    {
        public IAuraListStateEvaluator LinkedAuras => linkedAuras;

        public ReactiveRectangle Bounds => bounds;

        public ReactiveRectangle SourceBounds => sourceBounds;

        public ReactiveRectangle BoundsOffset => boundsOffset;

        public RegionAnchorType AnchorType
        {
            // The value lives in anchorAdapter, so the getter always reports the adapter's current
            // anchor type rather than a cached copy.
            get => anchorAdapter.AnchorType;
            private set
            {
                // The comparison goes through the getter, so it is made against the adapter's
                // stored value before writing and notifying.
                if (AnchorType == value)
                {
                    return;
                }
                anchorAdapter.AnchorType = value;
                this.RaisePropertyChanged(nameof(AnchorType));
            }
        }

        public bool IsLinkedToSource
        {
            get => isLinkedToSource;
            private set
            {
                if (isLinkedToSource == value)
                {
                    return;
                }
                isLinkedToSource = value;
                this.RaisePropertyChanged(nameof(IsLinkedToSource));
            }
        }

        public bool SourceBoundsAreAbsolute
        {
            // Backed by sourceAdapter.RecalculateToAbsolute, following the same compare, write and
            // notify pattern as AnchorType but with a public setter.
            get => sourceAdapter.RecalculateToAbsolute;
            set
            {
                if (SourceBoundsAreAbsolute == value)
                {
                    return;
                }
                sourceAdapter.RecalculateToAbsolute = value;
                this.RaisePropertyChanged(nameof(SourceBoundsAreAbsolute));
            }
        }

        public ICommand ResetAnchorCommand => resetAnchorCommand;

        public ICommand ResetOffsetCommand => resetOffsetCommand;

        public ICommand ResetOffsetLocationCommand => resetOffsetLocationCommand;

        public ICommand ResetOffsetSizeCommand => resetOffsetSizeCommand;

        /// <summary>
        /// Read straight from sourceAdapter; this class raises no change notification for it.
        /// </summary>
        public IWindowHandle AttachedWindow => sourceAdapter.AttachedWindow;

        private readonly OffsetRegionAdapter offsetAdapter;
        private readonly SourceRegionAdapter sourceAdapter;
        private readonly AnchorRegionAdapter anchorAdapter;
        private readonly IAuraListStateEvaluator linkedAuras;
        private readonly ReactiveRectangle bounds;
        private readonly ReactiveRectangle sourceBounds;
        private readonly ReactiveRectangle boundsOffset;
        private bool isLinkedToSource;
        private readonly ICommand resetAnchorCommand;
        private readonly ICommand resetOffsetCommand;
        private readonly ICommand resetOffsetLocationCommand;
        private readonly ICommand resetOffsetSizeCommand;
        private void RecalculateIsLinkedToSource(int capturedGroupsCount)
        {
            // Any positive count links the model to its source. For example, 0 gives false and 3
            // gives true, and the setter notifies only when that result flips.
            IsLinkedToSource = capturedGroupsCount > 0;
        }

        private void ResetToSource()
        {
            // Resets the anchor type to the enum's default, the member whose value is zero,
            // notifying only if it differed.
            AnchorType = default;
        }

        private void ResetToSourceOffset()
        {
            // Clears the whole offset rectangle, both location and size.
            BoundsOffset.Reset();
        }

        private void ResetToLocationOffset()
        {
            // Zeroes only the offset location and leaves the offset size unchanged.
            BoundsOffset.Location = System.Drawing.Point.Empty;
        }

        private void ResetToSizeOffset()
        {
            // Zeroes only the offset size and leaves the offset location unchanged.
            BoundsOffset.Size = System.Drawing.Size.Empty;
        }
    }
}
