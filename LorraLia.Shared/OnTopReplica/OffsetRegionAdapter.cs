using System;
using System.Drawing;
using System.Reactive.Linq;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.OnTopReplica;

/// <summary>
/// The product's own code (no file of the first commit holds it): the overlay's region, the source
/// region with the offset laid on it as the anchor says.
/// </summary>
public sealed class OffsetRegionAdapter : DisposableReactiveObject
{
    private Rectangle region;

    public OffsetRegionAdapter(SourceRegionAdapter source, AnchorRegionAdapter anchor, ReactiveRectangle offset)
    {
        Observable.CombineLatest(
                source.WhenAnyValue(x => x.Region),
                anchor.WhenAnyValue(x => x.AnchorType),
                offset.WhenAnyValue(x => x.Bounds),
                (sourceRegion, anchorType, offsetBounds) => AnchorRegionAdapter.Apply(anchorType, sourceRegion, offsetBounds))
            .Subscribe(x => Region = x)
            .AddTo(Anchors);
    }

    public Rectangle Region
    {
        get => region;
        private set => RaiseAndSetIfChanged(ref region, value);
    }
}
