/*
 * Presents an aura's placement as three reactive rectangles: recalculated bounds, source bounds
 * and an offset. The anchor type and the absolute-source flag are not stored in this class; their
 * getters and setters read and write the region adapters directly. Each of those setters raises
 * PropertyChanged only when the new value differs from the current one. The linked-source flag
 * follows a count of linked auras. The private reset methods restore the anchor to TopLeft and
 * clear the offset in whole or in part.
 */
using System.Drawing;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using LorraLia.Shared.ViewModels;
using PoeShared.Native;
using LorraLia.OnTopReplica;
using PoeShared.Scaffolding;

namespace LorraLia.UI.Core.Models;

internal sealed class AuraBindingViewModel : AuraModelBase<ComplexPositionProperties>, IComplexPositionModel
{
    private readonly OffsetRegionAdapter boundsAdapter;
    private readonly SourceRegionAdapter sourceBoundsAdapter;
    private readonly AnchorRegionAdapter anchorRegionAdapter;
    private readonly IAuraListStateEvaluator linkedAuras;
    private readonly ReactiveRectangle recalculatedBounds;
    private readonly ReactiveRectangle sourceBounds;
    private readonly ReactiveRectangle boundsOffset;
    private bool isLinkedToSource;

    public IAuraListStateEvaluator LinkedAuras => linkedAuras;

    public ReactiveRectangle Bounds => recalculatedBounds;

    public ReactiveRectangle SourceBounds => sourceBounds;

    public ReactiveRectangle BoundsOffset => boundsOffset;

    public RegionAnchorType AnchorType
    {
        get => anchorRegionAdapter.AnchorType;
        set
        {
            // Comparing against the adapter's current value skips both the write and the
            // notification when nothing changes.
            if (AnchorType == value)
            {
                return;
            }
            anchorRegionAdapter.AnchorType = value;
            this.RaisePropertyChanged(nameof(AnchorType));
        }
    }

    public bool IsLinkedToSource => isLinkedToSource;

    public bool SourceBoundsAreAbsolute
    {
        get => sourceBoundsAdapter.RecalculateToAbsolute;
        set
        {
            if (SourceBoundsAreAbsolute == value)
            {
                return;
            }
            sourceBoundsAdapter.RecalculateToAbsolute = value;
            this.RaisePropertyChanged(nameof(SourceBoundsAreAbsolute));
        }
    }

    public ICommand ResetAnchorCommand { get; }

    public ICommand ResetOffsetCommand { get; }
    
    public ICommand ResetOffsetLocationCommand { get; }
    
    public ICommand ResetOffsetSizeCommand { get; }

    /// <summary>
    /// This is read from the source adapter on each access, and this class raises no change
    /// notification for it.
    /// </summary>
    public IWindowHandle AttachedWindow => sourceBoundsAdapter.AttachedWindow;

    private void OnLinkedAuraStateChanged(int linkedAurasCount)
    {
        // The flag is stored here and PropertyChanged is raised when it changes; a count of zero
        // or less means not linked.
        var isLinked = linkedAurasCount > 0;
        if (isLinkedToSource == isLinked)
        {
            return;
        }
        isLinkedToSource = isLinked;
        this.RaisePropertyChanged(nameof(IsLinkedToSource));
    }

    private void ResetAnchor()
    {
        // Going through the property rather than the adapter means PropertyChanged fires, but only
        // if the anchor was not already TopLeft.
        AnchorType = RegionAnchorType.TopLeft;
    }

    private void ResetOffset()
    {
        BoundsOffset.Reset();
    }

    private void ResetOffsetLocation()
    {
        // Only the position is cleared; the offset's size is kept, while ResetOffset clears both.
        BoundsOffset.Location = Point.Empty;
    }

    private void ResetOffsetSize()
    {
        BoundsOffset.Size = Size.Empty;
    }
}
