/*
 * Builds the OCR engines once, at construction, from the language data found on disk, and looks
 * them up by language name.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.Util;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;
using PoeShared.Native;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;

namespace LorraLia.OpenCVAuras.Services
{
    [UsedImplicitly]
    internal sealed class RecognitionEngineProvider : DisposableReactiveObject, IRecognitionEngineProvider
    {
        /// <summary>
        /// One engine for each language whose Tesseract data (LANGUAGE.traineddata) lies in the
        /// tessdata folder beside the program; no folder, no engines.
        /// </summary>
        public RecognitionEngineProvider()
        {
            var dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata");
            // The language is the file name without its extension, so tessdata/eng.traineddata
            // gives eng. ToArray creates each engine once instead of on every enumeration, and
            // Anchors disposes the engines with the provider.
            KnownEngines = (Directory.Exists(dataDirectory) ? Directory.GetFiles(dataDirectory, "*.traineddata") : Array.Empty<string>())
                .Select(x => (IRecognitionEngine)new RecognitionEngine(Path.GetFileNameWithoutExtension(x)).AddTo(Anchors))
                .ToArray();
        }

        public IEnumerable<IRecognitionEngine> KnownEngines { get; }

        public bool TryResolveByLanguage(string language, out IRecognitionEngine engine)
        {
            // The match ignores case, so ENG finds eng. No match leaves engine null and returns
            // false.
            engine = KnownEngines.FirstOrDefault(x => string.Equals(x.Language, language, StringComparison.OrdinalIgnoreCase));
            return engine != null;
        }
    }
}
