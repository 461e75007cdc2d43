/*
 * Declares the known recognition engines and a try-style lookup of one engine by language.
 */
using System.Collections.Generic;

namespace LorraLia.OpenCVAuras.Services;

internal interface IRecognitionEngineProvider
{
    IEnumerable<IRecognitionEngine> KnownEngines { get; }

    bool TryResolveByLanguage(string language, out IRecognitionEngine engine);
}
