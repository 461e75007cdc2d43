/*
 * Lists the OCR engines that can be used and finds one by language, reporting success and passing
 * the engine back through the out parameter.
 */
using PoeShared.Scaffolding;
using System.Collections.Generic;

namespace LorraLia.OpenCVAuras.Services
{
    internal interface IRecognitionEngineProvider : IDisposableReactiveObject
    {
        IEnumerable<IRecognitionEngine> KnownEngines { get; }

        bool TryResolveByLanguage(string language, out IRecognitionEngine engine);
    }
}
