/*
 * Declares lookup of a capture source by name, plus the array of source names.
 */
using LorraLia.OpenCVAuras.Native;

namespace LorraLia.OpenCVAuras.Services;

internal interface ICaptureSourceProvider
{
    IWindowCaptureSource ResolveByName(string sourceName);
    string[] SourceName { get; }
}
