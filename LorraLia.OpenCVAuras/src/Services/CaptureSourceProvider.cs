/*
 * Chooses a window capture source by its display name, the Name each source reports.
 */
using System.Linq;
using LorraLia.OpenCVAuras.Native;
using PoeShared.Scaffolding;
using PoeShared.UI.Hotkeys;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Binding;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using JetBrains.Annotations;
using PoeShared.Logging;
using PoeShared.Scaffolding.WPF;
using Unity;
using Bitmap = System.Drawing.Bitmap;
using Microsoft.Win32.SafeHandles;
using PInvoke;
using PoeShared.Native;

namespace LorraLia.OpenCVAuras.Services
{
    [UsedImplicitly]
    internal sealed partial class CaptureSourceProvider : ICaptureSourceProvider
    {
        public IWindowCaptureSource? ResolveByName(string sourceName)
        {
            // The match is exact and case-sensitive, so "fast" would not find a source named
            // "Fast". An unknown name falls back to the first known source, and the result is null
            // only when no source is known.
            return KnownSources.FirstOrDefault(x => string.Equals(x.Name, sourceName))
                ?? KnownSources.FirstOrDefault();
        }

        public string[] SourceName { get; }
    }
}
