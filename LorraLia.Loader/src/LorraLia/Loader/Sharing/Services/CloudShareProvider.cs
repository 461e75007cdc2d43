/*
 * Shares property sets through the hub service: an upload sends the license username with the
 * properties and returns the hub's Uri key, and a download passes such a key back to the hub.
 */
using System.Threading.Tasks;
using LorraLia.Loader.Services;
using LorraLia.Loader.Shared.Api;
using LorraLia.Shared;
using LorraLia.Shared.Sharing.Services;

namespace LorraLia.Loader.Sharing.Services
{
    internal sealed class CloudShareProvider : IShareProvider
    {
        /// <summary>
        /// Looked up once per instance when it is constructed; Name returns this stored value.
        /// </summary>
        private readonly string name = StringDecoder.GetString(23660);

        private readonly ILoaderHubService hubService;

        private readonly ILicenseApi licenseApi;

        public CloudShareProvider(
            ILoaderHubService hubService,
            ILicenseApi licenseApi)
        {
            this.hubService = hubService;
            this.licenseApi = licenseApi;
        }

        public string Name => name;

        /// <summary>
        /// The username is read from the license API each time an upload runs, not when the
        /// provider is constructed.
        /// </summary>
        public Task<System.Uri> UploadProperties(IAuraProperties[] properties)
            => hubService.UploadProperties(licenseApi.Username, properties);

        public Task<IAuraProperties[]> DownloadProperties(System.Uri key)
            => hubService.DownloadProperties(key);
    }
}
