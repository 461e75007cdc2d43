/*
 * Declares a disposable engine, tied to one language, that recognizes a BGR byte image.
 */
using System;
using Emgu.CV;
using Emgu.CV.Structure;

namespace LorraLia.OpenCVAuras.Services;

public interface IRecognitionEngine : IDisposable
{
    string Language { get; }
    RecognitionResult Recognize(Image<Bgr, byte> source);
}
