/*
 * Declares a stream that signals requests to freeze the capture preview.
 */
using System;
using System.Reactive;

namespace LorraLia.OpenCVAuras.Services;

internal interface ICaptureController
{
    IObservable<Unit> FreezePreviewRequest { get; }
}
