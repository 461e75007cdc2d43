using System.Drawing;
using LorraLia.Controls.Models;
using LorraLia.Controls.Services.Regions;
using LorraLia.Shared;
using LorraLia.UI.Core.Models;
using LorraLia.UI.Core.Services;
using Xunit;

namespace LorraLia.Tests
{
    public sealed class OverlayTests
    {
        [Fact]
        public void OverlayPositionLaysTheOffsetOnTheSourceRegionAsTheAnchorSays()
        {
            using var position = new ComplexPositionModel(new AuraListStateEvaluator(AuraTreeTests.Fake.Of<ISharedContext>()));
            position.Properties = new ComplexPositionProperties { Bounds = new Rectangle(100, 100, 50, 50), Offset = new Rectangle(10, 5, 20, 30), AnchorType = RegionAnchorType.TopLeft };
            Assert.Equal(new Rectangle(110, 105, 20, 30), position.Bounds.Bounds);

            // Anchored at the corner, an offset with no size keeps the source's size.
            position.ResetOffsetSizeCommand.Execute(null);
            Assert.Equal(new Rectangle(110, 105, 50, 50), position.Bounds.Bounds);

            // With no anchor, the offset moves and grows the source region.
            position.AnchorType = RegionAnchorType.None;
            position.BoundsOffset.SetValue(new Rectangle(10, 5, 20, 30));
            Assert.Equal(new Rectangle(110, 105, 70, 80), position.Bounds.Bounds);
            Assert.Equal((new Rectangle(100, 100, 50, 50), new Rectangle(10, 5, 20, 30), RegionAnchorType.None), (position.Properties.Bounds, position.Properties.Offset, position.Properties.AnchorType));
        }
    }
}
