using System.Linq;
using LorraLia.OpenCVAuras.Native;

namespace LorraLia.OpenCVAuras.Services
{
    internal sealed partial class CaptureSourceProvider
    {
        /// <summary>"Default" comes first, so it is the one used when no known name is given.</summary>
        private static readonly IWindowCaptureSource[] KnownSources =
        {
            new PrintWindowCaptureSource(),
            new CopyFromScreenCaptureSource(),
            new CopyDeviceContextCaptureSource()
        };

        public CaptureSourceProvider()
        {
            SourceName = KnownSources.Select(x => x.Name).ToArray();
        }
    }
}
