using System;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.Util;
using LorraLia.Shared.Services;
using PoeShared.Scaffolding;
using PoeShared.Native;
using PoeShared.UI;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Shared.Prism;
using JetBrains.Annotations;
using PoeShared.Prism;

namespace LorraLia.OpenCVAuras.Services
{
    [UsedImplicitly]
    internal sealed class RecognitionEngineProvider : DisposableReactiveObject, IRecognitionEngineProvider
    {
        public IEnumerable<IRecognitionEngine> KnownEngines { get; }

        public bool TryResolveByLanguage(string language, out IRecognitionEngine engine)
        {
            // Language names match case-insensitively; the first engine with that name is
            // returned.
            engine = KnownEngines.FirstOrDefault(x => string.Equals(x.Language, language, StringComparison.OrdinalIgnoreCase));
            return engine != null;
        }
    }
}
