using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Scaffolding;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Triggers.ImageSearch;
using LorraLia.Shared.Services;
using PoeShared.Native;
using PoeShared.Scaffolding;
using Xunit;

namespace LorraLia.Tests;

public class OpenCvAurasTests
{
    private static readonly Bgr Background = new(40, 60, 80);

    private static Image<Bgr, byte> Frame(int width, int height, Bgr color)
    {
        using var mat = new Mat(height, width, DepthType.Cv8U, 3);
        mat.SetTo(color.MCvScalar);
        return mat.ToImage<Bgr, byte>();
    }

    /// <summary>
    /// ColorSearchTrigger keeps its colours as WPF's Color, which does not load here, so this
    /// drives the measure its ProcessWindowImage takes of a frame: the region's average and the
    /// 95th percentile of its rows, each compared with the target colour.
    /// </summary>
    [Theory]
    [InlineData(5, true)]
    [InlineData(60, false)]
    public void ColorMeasureTurnsTrueOnlyWithinThreshold(int offset, bool expected)
    {
        var target = new Bgr(200, 100, 50);
        using var frame = Frame(20, 10, new Bgr(200 + offset, 100, 50 - offset));
        frame.Draw(new Rectangle(0, 0, 20, 1), Background, -1);

        var average = frame.GetAverage().GetSimilarity(target);
        var rows = Enumerable.Range(0, frame.Height)
            .Select(y => { using var row = frame.GetSubRect(new Rectangle(0, y, frame.Width, 1)); return row.GetAverage().GetSimilarity(target); })
            .TakeNthPercentile(0.95);

        Assert.Equal(expected, System.Math.Max(average, rows) >= 0.95);
    }

    [Fact]
    public void ImageSearchFindsTemplateAtItsSpotAndStaysOffWithoutIt()
    {
        var spot = new Rectangle(31, 12, 12, 9);
        using var frame = Frame(60, 40, Background);
        frame.Draw(spot, new Bgr(250, 250, 250), -1);
        frame.Draw(new Rectangle(34, 14, 4, 5), new Bgr(0, 0, 200), -1);
        using var withoutTemplate = Frame(60, 40, Background);
        withoutTemplate.Draw(spot, new Bgr(250, 250, 250), -1);
        var trigger = new ImageSearch { Properties = null };
        trigger.ImageFile = new TransparentImageHolder(frame.GetSubRect(spot), Frame(spot.Width, spot.Height, new Bgr(255, 255, 255)));

        trigger.Process(frame);
        Assert.True(trigger.IsActive);
        Assert.Equal(spot, trigger.LastSeenImageLocation);

        trigger.Process(withoutTemplate);
        Assert.False(trigger.IsActive);
    }

    [Fact]
    public void ImageSearchFindsTemplateAgainAfterSaveAndLoad()
    {
        var spot = new Rectangle(31, 12, 12, 9);
        using var frame = Frame(60, 40, Background);
        frame.Draw(spot, new Bgr(250, 250, 250), -1);
        frame.Draw(new Rectangle(34, 14, 4, 5), new Bgr(0, 0, 200), -1);
        var saved = new ImageSearch { Properties = null };
        saved.ImageFile = new TransparentImageHolder(frame.GetSubRect(spot), Frame(spot.Width, spot.Height, new Bgr(255, 255, 255)));

        var trigger = new ImageSearch { Properties = saved.Properties };

        trigger.Process(frame);
        Assert.True(trigger.IsActive);
        Assert.Equal(spot, trigger.LastSeenImageLocation);
    }

    private sealed class ImageSearch : ImageSearchTrigger
    {
        public ImageSearch() : base(new NoWindowSelector(), new CaptureSourceProvider(), new CachingWindowCaptureSource())
        {
        }

        public void Process(Image<Bgr, byte> frame) => ProcessWindowImage(frame);
    }

    private sealed class NoWindowSelector : DisposableReactiveObject, IWindowSelectorService
    {
        public WindowMatchParams TargetWindow { get; set; }

        public IWindowHandle ActiveWindow => null;
    }
}
