/*
 * Reads text in a captured region with an OCR engine and checks it against a regular expression.
 * Constructor subscriptions pick the engine for Language and rebuild the regex when TargetText or
 * IgnoreCase change. They also set TriggerValue whenever the recognized text or the regex changes.
 * ProcessWindowImage runs recognition, stores SourceText and draws the result into TechnicalImage.
 * VisitLoad and VisitSave copy the language, pattern and case option.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using LorraLia.OpenCVAuras.Services;
using LorraLia.OpenCVAuras.Triggers.WindowCapture;
using LorraLia.Shared;
using JetBrains.Annotations;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using LorraLia.OpenCVAuras.Native;
using LorraLia.Shared.Services;
using ReactiveUI;
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text.RegularExpressions;
using DynamicData.Kernel;

namespace LorraLia.OpenCVAuras.Triggers.TextSearch
{
    [UsedImplicitly]
    internal sealed class TextSearchTrigger : WindowCaptureTriggerBase<TextSearchTriggerProperties>
    {
        public TextSearchTrigger(
            IWindowSelectorService windowSelector,
            ICaptureSourceProvider captureSourceProvider,
            ICachingWindowCaptureSource windowCapture,
            IRecognitionEngineProvider recognitionEngineProvider)
            : base(windowSelector, captureSourceProvider, windowCapture)
        {
            // Fixed at construction from the engines the provider found.
            KnownLanguages = recognitionEngineProvider.KnownEngines.Select(x => x.Language).ToArray();
            // An unknown or null language leaves RecognitionEngine null, so recognition is
            // skipped.
            this.WhenAnyValue(x => x.Language)
                .Subscribe(x => RecognitionEngine = recognitionEngineProvider.TryResolveByLanguage(x, out var engine) ? engine : null)
                .AddTo(Anchors);

            // A pattern that is not a valid expression leaves no regex and is reported in
            // RecognitionError.
            this.WhenAnyValue(x => x.TargetText, x => x.IgnoreCase)
                .Subscribe(x =>
                {
                    try
                    {
                        // A null pattern becomes the empty expression, which matches any text,
                        // including an empty string.
                        TargetTextRegex = new Regex(x.Item1 ?? string.Empty, x.Item2 ? RegexOptions.IgnoreCase : RegexOptions.None);
                        RecognitionError = null;
                    }
                    catch (ArgumentException e)
                    {
                        TargetTextRegex = null;
                        RecognitionError = e;
                    }
                })
                .AddTo(Anchors);

            // The trigger is on while the recognized text matches the pattern.
            this.WhenAnyValue(x => x.SourceText, x => x.TargetTextRegex)
                .Subscribe(x => TriggerValue = x.Item1 != null && x.Item2 != null && x.Item2.IsMatch(x.Item1))
                .AddTo(Anchors);
        }

        public override string TriggerName { get; } = "Screen Text";

        public override string TriggerDescription { get; } = "Watches for a text pattern inside the specified region";

        public string[] KnownLanguages { get; }

        [AuraProperty]
        public string? Language { get; set; }

        public IRecognitionEngine RecognitionEngine { get; set; }

        public Exception? RecognitionError { get; set; }

        [ComparisonIgnore]
        public string? SourceText { get; private set; }

        [AuraProperty]
        public string? TargetText { get; set; }

        public Regex? TargetTextRegex { get; private set; }

        [AuraProperty]
        public bool IgnoreCase { get; set; }

        protected override Image<Bgr, byte>? ProcessWindowImage(Image<Bgr, byte> source)
        {
             // HasValue is false only when no engine is set.
             var recognitionResult = RecognitionEngine?.Recognize(source);
            // A null SourceText, as after a failed recognition or with no engine, keeps the
            // trigger off through the constructor's subscription.
            SourceText = recognitionResult.HasValue
                ? recognitionResult.Value.Text
                : null;
            var regex = TargetTextRegex;
            // A failed recognition returns default (Text null), which is read here as an empty
            // string; with no regex (an invalid pattern) nothing matches.
            var isMatch = recognitionResult.HasValue && regex?.IsMatch(recognitionResult?.Text ?? "") == true;

            // isMatch only picks the marker colour; TriggerValue comes from the subscription.
            var matchColor = isMatch ? SuccessColor : FailureColor;
            // Without a result image, a new 3-channel matrix of the frame's size is drawn on
            // instead.
            var matchResultImage = recognitionResult?.Image?.ToImage<Bgr, byte>()
                                   ?? new Mat(source.Height, source.Width, DepthType.Cv8U, 3).ToImage<Bgr, byte>();

            // Thickness -1 fills the circle; because it is centred on the corner, only a quarter
            // of it is visible.
            matchResultImage.Draw(new CircleF(new PointF(0, 0), 5), matchColor, -1);
            
            // The text starts 5 pixels from the left, with its baseline at half height.
            CvInvoke.PutText(matchResultImage,
                recognitionResult?.Text ?? "",
                new Point(5, matchResultImage.Height / 2),
                FontFace.HersheyComplex, 1, TextColor.MCvScalar, 2);

            TechnicalImage.SetNewImage(matchResultImage);
            
            return base.ProcessWindowImage(source);
        }

        protected override void VisitLoad(TextSearchTriggerProperties source)
        {
            if (source == null)
            {
                // With no stored settings, the language is the first known one, or null when there
                // are no engines, and the empty pattern matches any recognized text.
                Language = KnownLanguages?.FirstOrDefault();
                TargetText = string.Empty;
                IgnoreCase = false;
            }
            else
            {
                Language = source.Language;
                TargetText = source.TargetText;
                IgnoreCase = source.IgnoreCase;
            }
            base.VisitLoad(source);
        }

        protected override void VisitSave(TextSearchTriggerProperties source)
        {
            // Base settings are saved before this trigger's own.
            base.VisitSave(source);
            
            source.Language = Language;
            source.TargetText = TargetText;
            source.IgnoreCase = IgnoreCase;
        }
    }
}
