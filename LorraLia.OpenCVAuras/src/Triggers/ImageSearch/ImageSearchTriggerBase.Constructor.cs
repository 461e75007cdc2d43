using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using LorraLia.OpenCVAuras.Native;
using LorraLia.OpenCVAuras.Services;
using LorraLia.Shared.Services;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ReactiveUI;

namespace LorraLia.OpenCVAuras.Triggers.ImageSearch
{
    internal abstract partial class ImageSearchTriggerBase<TAuraProperties>
    {
        private static readonly IFluentLog log = typeof(ImageSearchTriggerBase<TAuraProperties>).PrepareLogger();

        protected ImageSearchTriggerBase(
            IWindowSelectorService windowSelector,
            ICaptureSourceProvider captureSourceProvider,
            ICachingWindowCaptureSource windowCapture)
            : base(windowSelector, captureSourceProvider, windowCapture)
        {
            // The trigger is on while the best match scores above the threshold, as the preview
            // shows in SuccessColor.
            this.WhenAnyValue(x => x.Similarity, x => x.SimilarityThreshold)
                .Subscribe(x => TriggerValue = x.Item1 > x.Item2)
                .AddTo(Anchors);
        }

        /// <summary>The template's own size first, then 10% smaller and larger steps out to 70% and 130%.</summary>
        private static IEnumerable<double> EnumerateScalingSteps()
        {
            yield return 1;
            for (var step = 1; step <= 3; step++)
            {
                yield return 1 - step * 0.1;
                yield return 1 + step * 0.1;
            }
        }
    }
}
