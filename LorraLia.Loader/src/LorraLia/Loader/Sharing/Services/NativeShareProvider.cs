/*
 * Exposes the hub service as a share provider named "LorraLia", passing uploads and downloads
 * straight through to it.
 */
using System;
using System.Threading.Tasks;
using LorraLia.Loader.Hub;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;

namespace LorraLia.Loader.Sharing.Services
{
    internal sealed class NativeShareProvider : IShareProvider
    {
        private readonly IEyeHubService hubService;
        private readonly ILicenseProvider licenseProvider;

        public NativeShareProvider(IEyeHubService hubService, ILicenseProvider licenseProvider)
        {
            this.hubService = hubService;
            this.licenseProvider = licenseProvider;
        }

        public string Name { get; } = "LorraLia";

        public Task<Uri> UploadProperties(IAuraProperties[] data)
        {
            // The username is read from the license provider on each call, so every upload carries
            // whichever user is licensed at that moment.
            return hubService.UploadProperties(licenseProvider.Username, data);
        }

        public Task<IAuraProperties[]> DownloadProperties(Uri uri)
        {
            return hubService.DownloadProperties(uri);
        }
    }
}
